using System;
using System.Linq;
using System.Reflection;
using System.Text;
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

        private const string USER_EMAIL = "EmailId";
        private const string USER_FIRSTNAME = "FirstName";
        private const string USER_LASTNAME = "LastName";
        private const string USER_PASSEWORD = "Password";
        private const string USER_DEVICEID = "DeviceId";
        private const string USER_DEVICEUNIQUEID = "DeviceUniqueId";
        private const string USER_OBJ = "User";

        #endregion

        private ILogger Logger;

        private readonly string JkuServiceRootPath = ConfigurationManager.AppSettings["JkuServices_RootPath"];

        /// <summary>
        /// Initialize object will be done here.
        /// </summary>
        public Admin()
        {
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

                string _url = Path.Combine(JkuServiceRootPath, ConfigurationManager.AppSettings["JKuServices_RegisterDevice"].ToString());
                byte[] xml = GenerateXMLDevice(DeviceUniqueId);

                HttpWebRequest _HttpWReq;
                _HttpWReq = (HttpWebRequest)WebRequest.Create(_url);

                _HttpWReq.Method = "POST";
                _HttpWReq.ContentType = "text/xml";
                _HttpWReq.ContentLength = xml.Length;
                

                using (Stream stream = _HttpWReq.GetRequestStream())
                    stream.Write(xml, 0, xml.Length);

                ResultInfo objResuLtInFo;
                using (HttpWebResponse httpres = (HttpWebResponse)_HttpWReq.GetResponse())
                {
                    XmlSerializer xs = new XmlSerializer(typeof(ResultInfo));
                    objResuLtInFo = (ResultInfo)xs.Deserialize(httpres.GetResponseStream());
                }

                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, objResuLtInFo.Message); 

                return objResuLtInFo;
            }
            catch (Exception ex)
            {
                Logger.OnException(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, ex);
                throw;
            }
        }

        /// <summary>
        /// Check is it valid Device?
        /// </summary>
        /// <param name="DeviceUniqueId"></param>
        /// <returns></returns>
        public ResultInfo IsItRegisterdDevice(string DeviceUniqueId)
        {
            try
            {
                Logger.OnFunctionEntry(MethodInfo.GetCurrentMethod(), () => DeviceUniqueId);

                string _Method = "?DeviceUniqueId={0}";

                string _url = Path.Combine(JkuServiceRootPath, ConfigurationManager.AppSettings["JKuServices_IsItRegisterdDevice"].ToString() + _Method);

                _url = string.Format(_url , Uri.EscapeDataString(DeviceUniqueId ?? string.Empty));

                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 

                return MakeGetServiceCall(_url);
            }
            catch (WebServiceExceptionReturn exfault)
            {
                ResultInfo resultinfo = new ResultInfo();
                resultinfo.Message = exfault.FaultMessage.ToString();
                resultinfo.Response = exfault.FaultCode.ToInt16();

                return resultinfo;
            }
            catch (Exception ex)
            {
                ResultInfo resultinfo = new ResultInfo();
                resultinfo.Message = ex.ToString();
                resultinfo.Response = FaultCode.UNHANDLED_APPLICATION_ERROR.ToInt16();

                return resultinfo;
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
                Logger.OnFunctionEntry(MethodInfo.GetCurrentMethod(), () => EmailId, () => DeviceId, () => DeviceUniqueId);

                string _EncryptedPassword = ZalneRioUtility.GETMD5String(PlainPassword);

                string _Method = "?emailid={0}&encryptedPassword={1}&DeviceTypeId={2}&DevinceUniqueId={3}";

                string _url = Path.Combine(JkuServiceRootPath, ConfigurationManager.AppSettings["JKuServices_IsAuthorizedUser"].ToString() + _Method);

                _url = string.Format(_url, Uri.EscapeDataString(EmailId ?? string.Empty), Uri.EscapeDataString(_EncryptedPassword ?? string.Empty), DeviceId, Uri.EscapeDataString(DeviceUniqueId ?? string.Empty));

                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 


                return MakeGetServiceCall(_url);
            }
            catch (WebServiceExceptionReturn exfault)
            {
                ResultInfo resultinfo = new ResultInfo();
                resultinfo.Message = exfault.FaultMessage.ToString();
                resultinfo.Response = exfault.FaultCode.ToInt16();

                return resultinfo;
            }
            catch (Exception ex)
            {
                ResultInfo resultinfo = new ResultInfo();
                resultinfo.Message = ex.ToString();
                resultinfo.Response = FaultCode.UNHANDLED_APPLICATION_ERROR.ToInt16();

                return resultinfo;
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

                HttpWebRequest _HttpWReq;
                _HttpWReq = (HttpWebRequest)WebRequest.Create(_url);

                _HttpWReq.Method = "GET";
                _HttpWReq.ContentType = "text/xml";

                using (HttpWebResponse httpres = (HttpWebResponse)_HttpWReq.GetResponse())
                {
                    XmlSerializer xs = new XmlSerializer(typeof(ResultInfo));
                    Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 

                    return (ResultInfo)xs.Deserialize(httpres.GetResponseStream());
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

                HttpWebRequest _HttpWReq;
                _HttpWReq = (HttpWebRequest)WebRequest.Create(_url);

                string outvalue;
                using (HttpWebResponse _HttpWrep = (HttpWebResponse)_HttpWReq.GetResponse())
                using (StreamReader readStream = new StreamReader(_HttpWrep.GetResponseStream()))
                    outvalue = readStream.ReadToEnd();
                Logger.OnFunctionExit(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, null); 


                return Convert.ToBoolean(outvalue);
            }
            catch ( Exception ex)
            {
                Logger.OnException(System.Reflection.MethodBase.GetCurrentMethod() as MethodInfo, ex);
                throw;
            }
        }


        public static byte[] GenerateXMLDevice(string DeviceUniqueId)
        {
            MemoryStream objMemoryStream = new MemoryStream();
            XmlTextWriter objXmlTextWriter = new XmlTextWriter(objMemoryStream, System.Text.Encoding.UTF8);

            objXmlTextWriter.Formatting = Formatting.Indented;            
            
            objXmlTextWriter.WriteStartDocument();

            objXmlTextWriter.WriteStartElement(USER_DEVICEUNIQUEID);
            objXmlTextWriter.WriteString(DeviceUniqueId);
            objXmlTextWriter.WriteEndElement();

            objXmlTextWriter.WriteEndDocument();

            objXmlTextWriter.Flush();
            objXmlTextWriter.Close();

            return objMemoryStream.ToArray();
        }
        #endregion
        
    }
}
