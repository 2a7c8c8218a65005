/*
 * Acts as a client for a remote HTTP service that registers devices, checks whether a device is
 * registered and authorizes users, exchanging XML with it. Each public method builds a URL by
 * joining the root path from JkuServices_RootPath with a per-operation path from app settings.
 * RegisterDevice POSTs an XML body built by GenerateXMLDevice, and the check methods send a GET
 * through MakeGetServiceCall; every reply is deserialized into ResultInfo. The check methods turn
 * failures into a ResultInfo carrying a fault code, while RegisterDevice and the private call
 * helpers log through the shared Logger and rethrow.
 */
using System;
using System.Reflection;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Configuration;
using GarraNor;
using CustomLogger;

namespace UserManagementAPI
{
    /// <summary>
    /// Contains all the operations those are come under the Admin\User
    /// 
    /// FRS - ZalneRio-AdminManagement & User\2012.09.27_SoftwareRequirementSpecification_V1-10_TLD-Version
    /// Technical Design Document: 2012.10.08_TDD_V1_0_ImplementAdminBackend_Backend
    /// 
    /// </summary>
    public class Admin : IAdmin
    {
        #region constants

        /// <summary>
        /// GenerateXMLDevice uses USER_DEVICEUNIQUEID as the element name, so changing that value
        /// changes the body RegisterDevice posts.
        /// </summary>
        private const string USER_EMAIL = "EmailId";
        private const string USER_FIRSTNAME = "FirstName";
        private const string USER_LASTNAME = "LastName";
        private const string USER_PASSWORD = "Password";
        private const string USER_DEVICEID = "DeviceId";
        private const string USER_DEVICEUNIQUEID = "DeviceUniqueId";
        private const string USER_OBJ = "User";

        #endregion

        private ILogger Logger;

        /// <summary>
        /// Read once per instance from app settings; if the key is missing this is null and the
        /// Path.Combine calls below throw ArgumentNullException.
        /// </summary>
        private readonly string JkuServiceRootPath = ConfigurationManager.AppSettings["JkuServices_RootPath"];

        /// <summary>
        /// Initialize object will be done here.
        /// </summary>
        public Admin()
        {
            // Every method logs entry, exit and exceptions through this instance.
            Logger = new Logger();
        }

        #region "Device Manager"

        /// <summary>
        /// Device Registeration methods
        /// </summary>
        /// <param name="DeviceUniqueId"></param>
        /// <returns></returns>
        public ResultInfo RegisterDevice(string DeviceUniqueId)
        {
            try
            {
                Logger.OnFunctionEntry(MethodInfo.GetCurrentMethod(), () => DeviceUniqueId);

                // The device id travels in the POST body rather than the query string, so no
                // escaping is needed here.
                string _url = Path.Combine(JkuServiceRootPath, ConfigurationManager.AppSettings["JKuServices_RegisterDevice"]);
                byte[] xml = GenerateXMLDevice(DeviceUniqueId);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);

                request.Method = "POST";
                request.ContentType = "text/xml";
                // ContentLength must equal the number of bytes written to the request stream
                // below, so it is taken from the same array.
                request.ContentLength = xml.Length;
                

                using (Stream stream = request.GetRequestStream())
                    stream.Write(xml, 0, xml.Length);

                ResultInfo resultInfo;
                // GetResponse throws WebException for a non-success status, which the catch below
                // logs and rethrows.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ResultInfo));
                    resultInfo = (ResultInfo)serializer.Deserialize(response.GetResponseStream());
                }

                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, resultInfo.Message); 

                return resultInfo;
            }
            catch (Exception ex)
            {
                Logger.OnException(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, ex);
                // A bare throw keeps the original stack trace, so callers of RegisterDevice see
                // the failure itself rather than a ResultInfo.
                throw;
            }
        }

        /// <summary>
        /// Check is it valid Device?
        /// </summary>
        /// <param name="DeviceUniqueId"></param>
        /// <returns></returns>
        public ResultInfo IsItRegisteredDevice(string DeviceUniqueId)
        {
            try
            {
                Logger.OnFunctionEntry(MethodInfo.GetCurrentMethod(), () => DeviceUniqueId);

                string _Method = "?DeviceUniqueId={0}";

                string _url = Path.Combine(JkuServiceRootPath, ConfigurationManager.AppSettings["JKuServices_IsItRegisterdDevice"] + _Method);

                // The id is escaped and null becomes empty, because Uri.EscapeDataString throws on
                // null. For example, "a b" gives "?DeviceUniqueId=a%20b".
                _url = string.Format(_url , Uri.EscapeDataString(DeviceUniqueId ?? string.Empty));

                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 

                return MakeGetServiceCall(_url);
            }
            catch (WebServiceExceptionReturn fault)
            {
                // A service fault is reported as a normal result: its message and its code,
                // converted with ToInt16, go into the ResultInfo instead of being thrown.
                ResultInfo resultInfo = new ResultInfo();
                resultInfo.Message = fault.FaultMessage.ToString();
                resultInfo.Response = fault.FaultCode.ToInt16();

                return resultInfo;
            }
            catch (Exception ex)
            {
                // Any other failure, including a WebException rethrown by MakeGetServiceCall,
                // becomes a ResultInfo with UNHANDLED_APPLICATION_ERROR and the full exception
                // text as the message.
                ResultInfo resultInfo = new ResultInfo();
                resultInfo.Message = ex.ToString();
                resultInfo.Response = FaultCode.UNHANDLED_APPLICATION_ERROR.ToInt16();

                return resultInfo;
            }
        }

        #endregion

        #region "User Management"

        /// <summary>
        /// It will authenticate the login details for the admin\user login screen.
        /// This Method is for Getting the User and Check Is is a valid user or not
        /// Moved the Login Verification to User Managment Project
        /// </summary>
        /// <param name="EmailId"></param>
        /// <param name="PlainPassword"></param>
        /// <param name="DeviceId"></param>
        /// <param name="DeviceUniqueId"></param>
        /// <returns></returns>
        public ResultInfo CheckIsAuthorizedUser(string EmailId, string PlainPassword, int DeviceId,string DeviceUniqueId)
        {
            try
            {
                // PlainPassword is left out of the logged arguments.
                Logger.OnFunctionEntry(MethodInfo.GetCurrentMethod(), () => EmailId, () => DeviceId, () => DeviceUniqueId);

                // Only the output of GETMD5String is sent; the plain password never appears in the
                // URL.
                string _EncryptedPassword = ZalneRioUtility.GETMD5String(PlainPassword);

                string _Method = "?emailid={0}&encryptedPassword={1}&DeviceTypeId={2}&DevinceUniqueId={3}";

                string _url = Path.Combine(JkuServiceRootPath, ConfigurationManager.AppSettings["JKuServices_IsAuthorizedUser"] + _Method);

                _url = string.Format(_url, Uri.EscapeDataString(EmailId ?? string.Empty), Uri.EscapeDataString(_EncryptedPassword ?? string.Empty), DeviceId, Uri.EscapeDataString(DeviceUniqueId ?? string.Empty));

                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 


                return MakeGetServiceCall(_url);
            }
            catch (WebServiceExceptionReturn fault)
            {
                ResultInfo resultInfo = new ResultInfo();
                resultInfo.Message = fault.FaultMessage.ToString();
                resultInfo.Response = fault.FaultCode.ToInt16();

                return resultInfo;
            }
            catch (Exception ex)
            {
                ResultInfo resultInfo = new ResultInfo();
                resultInfo.Message = ex.ToString();
                resultInfo.Response = FaultCode.UNHANDLED_APPLICATION_ERROR.ToInt16();

                return resultInfo;
            }
        }
                
        #endregion

        #region common functions

        /// <summary>
        /// The resultInfo would contain a string - It should be checked against various predefined messages
        /// </summary>
        /// <param name="_url"></param>
        /// <returns></returns>
        private ResultInfo MakeGetServiceCall(string _url)
        {
            try
            {
                Logger.OnFunctionEntry(MethodInfo.GetCurrentMethod(), () => _url);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);

                request.Method = "GET";
                request.ContentType = "text/xml";

                // Disposing the response after the return statement releases the connection once
                // deserialization has finished.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ResultInfo));
                    Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 

                    // Throws InvalidOperationException if the body is not a ResultInfo XML
                    // document, and that exception is logged and rethrown.
                    return (ResultInfo)serializer.Deserialize(response.GetResponseStream());
                }
            }
            catch ( Exception ex)
            {
                Logger.OnException(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, ex);
                throw;
            }
        }

        private bool MakeGetServiceCall_ReturnTypeBool(string _url)
        {
            try
            {
                Logger.OnFunctionEntry(MethodInfo.GetCurrentMethod(), () => _url);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);

                string responseText;
                // The whole body is read as text and parsed as a boolean rather than deserialized
                // as XML.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader readStream = new StreamReader(response.GetResponseStream()))
                    responseText = readStream.ReadToEnd();
                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 


                // Convert.ToBoolean ignores case and surrounding whitespace, so "True" or " true "
                // gives true. Any other text throws FormatException, which is logged and rethrown.
                return Convert.ToBoolean(responseText);
            }
            catch ( Exception ex)
            {
                Logger.OnException(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, ex);
                throw;
            }
        }


        public static byte[] GenerateXMLDevice(string DeviceUniqueId)
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlTextWriter xmlWriter = new XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);

            // WriteString escapes characters such as & and <, so any device id yields well-formed
            // XML.
            xmlWriter.Formatting = Formatting.Indented;            
            
            xmlWriter.WriteStartDocument();

            xmlWriter.WriteStartElement(USER_DEVICEUNIQUEID);
            xmlWriter.WriteString(DeviceUniqueId);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndDocument();

            xmlWriter.Flush();
            // Close also closes memoryStream; ToArray still works on a closed MemoryStream, so the
            // bytes can be read afterwards.
            xmlWriter.Close();

            // The result is the UTF-8 bytes of an XML declaration followed by one DeviceUniqueId
            // element that holds the id.
            return memoryStream.ToArray();
        }
        #endregion
        
    }
}
