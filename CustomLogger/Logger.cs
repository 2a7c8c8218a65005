/*
 * Writes method-call traces and exception details as text entries to a daily-named file in a
 * hidden folder under the local application-data directory. All instances share one static stream
 * and writer, guarded by a single static lock. Each public hook builds one multi-line entry in a
 * StringBuilder and hands it to WriteEntry, which opens the file if needed, appends the entry and
 * flushes it. Dispose closes the shared stream, and the next write reopens it.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace CustomLogger
{
    public class Logger : IDisposable, ILogger
    {
        /// <summary>
        /// Backslashes are turned into forward slashes, so the whole path uses one separator style.
        /// </summary>
        static readonly String LOCALPATH = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"/ZalneRio/Log").Replace('\\', '/');

        String fileName;
        static FileStream FileStream;
        static StreamWriter StreamWriter;
        /// <summary>
        /// The folder is created before the stream is opened, because GetFileStream does not create
        /// directories. The lock and the null check ensure that all instances open only one shared
        /// stream.
        /// </summary>
        public Logger()
        {
            this.CreateFolder(LOCALPATH, true);
            lock (writerLock)
                if (FileStream == null)
                    GetFileStream();
        }
        /// <summary>
        /// The file name is the day, the abbreviated month name and the four-digit year. It is
        /// chosen only when the stream is opened, so entries keep going to that file until Dispose
        /// closes the stream. Both callers hold writerLock.
        /// </summary>
        private void GetFileStream()
        {
            fileName =System.IO.Path.Combine(LOCALPATH,DateTime.Now.ToString("ddMMMyyyy")+ ".txt");
            if (!File.Exists(fileName))
            {
                var fileStream = File.Create(fileName);
                fileStream.Close();
                fileStream.Dispose();
            }

            FileStream = File.Open(fileName, FileMode.Append);
            StreamWriter = new StreamWriter(FileStream);
        }

        /// <summary>
        /// A value-type local passed as () =&gt; count is boxed to object, so its body is a
        /// conversion rather than a MemberExpression. Such a value falls to the "Problem" line. The
        /// generic overload keeps the member name for that case.
        /// </summary>
        public bool OnFunctionEntry(MethodBase Method, params Expression<Func<object>>[] parameters)
        {
            StringBuilder builder=new StringBuilder ();
            builder.AppendLine("Method Name :" + Method.Name);
            if(parameters !=null)
            {
                foreach(var item in parameters)
                {
                    if(item !=null)
                    {
                        if ((item.Body as MemberExpression) != null)
                        {
                            // Each expression is compiled and invoked on every call to read its
                            // current value.
                            builder.AppendLine("   "+(item.Body as MemberExpression).Member.Name+ " :" + item.Compile().Invoke());
                        }
                        else
                        {
                            builder.AppendLine("   "+"Problem in sending parameter but value is  :" + item.Compile().Invoke());
                        }
                    }
                    
                }
            }

            WriteEntry(builder.ToString());
            return true;
        }


         

        /// <summary>
        /// For example, OnFunctionEntry&lt;int&gt;(m, () =&gt; count) writes the line "   count :"
        /// followed by the value.
        /// </summary>
        public bool OnFunctionEntry<T>(MethodBase Method, params Expression<Func<T>>[] parameters)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Method Name :" + Method.Name);
            if (parameters != null)
            {
                foreach (var item in parameters)
                {
                    if (item != null)
                    {
                        if ((item.Body as MemberExpression) != null)
                        {
                            builder.AppendLine("   "+(item.Body as MemberExpression).Member.Name + " :" + item.Compile().Invoke());
                        }
                        else
                        {
                            builder.AppendLine("   "+"Problem in sending parameter but value is  :" + item.Compile().Invoke());
                        }
                    }

                }
            }
            WriteEntry(builder.ToString());
            return true;
        }

        public bool OnFunctionExit(MethodBase Method, params String[] parameters)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Method Name :" + Method.Name);
            if (parameters != null)
            {
                // The loop variable's name is what the entry prints before each value.
                foreach (var Parameterinfo in parameters)
                {
                    if(Parameterinfo!=null)
                    builder.AppendLine("   "+GetMemberName(()=> Parameterinfo) + " :" + Parameterinfo);
                }
            }
            WriteEntry(builder.ToString());
            return true;
        }

        /// <summary>
        /// Declared parameter names are written with their raw default values, not with the values
        /// the failing call received.
        /// </summary>
        public bool OnException(MethodBase Method, Exception ex)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("MethodName :" +Method.Name );
            foreach (var parameter in Method.GetParameters())
            {
               if(parameter !=null)
                   builder.AppendLine("   "+parameter.Name + " :" + parameter.RawDefaultValue);
            }
            builder.AppendLine("Message :" + ex.Message);
            builder.AppendLine("Source :" + ex.Source);
            builder.AppendLine("Source :" + ex.Data);
            builder.AppendLine("StackTrace :" + ex.StackTrace);
            WriteEntry(builder.ToString());
            return true;
        }
        /// <summary>
        /// Static like the stream and writer it guards, so every instance takes the same lock.
        /// </summary>
        static readonly Object writerLock = new Object();
        /// <summary>
        /// Any exception raised while opening, writing or flushing is caught and discarded, so
        /// logging does not throw to the caller. Flushing after each entry puts it on disk straight
        /// away.
        /// </summary>
        private void WriteEntry(string message)
        {
            try
            {
                lock (writerLock)
                {
                    // Dispose sets the stream to null, so after Dispose the stream is reopened
                    // here under the current date.
                    if (FileStream == null)
                    {
                        GetFileStream();
                    }
                    StreamWriter.WriteLine(message);
                    StreamWriter.Flush();
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Function is  create folder
        /// </summary>
        /// <param name="folderPath">Path of the folder to Create</param>
        /// <param name="hidden">If this parameter is true then folder will be hidden</param>
        ///               
        private void CreateFolder(string folderPath, bool hidden)
        {
            // An existing folder is left as it is. Its hidden attribute is set only when this
            // method creates it.
            if (!(Directory.Exists(folderPath)))
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                    var directory = new DirectoryInfo(folderPath);
                    if (hidden) //to make them hidden
                    {
                        directory.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                    }
                }
                catch (Exception ex)
                {
                    // Unlike WriteEntry, a failure here propagates, so the Logger constructor can
                    // throw.
                    throw new Exception("Unable to create folder " + folderPath + " . " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The cast throws if the lambda body is not a member access. The only caller passes a
        /// captured variable, which qualifies.
        /// </summary>
        private string GetMemberName<T>(Expression<Func<T>> memberExpression)
        {
            MemberExpression expressionBody = (MemberExpression)memberExpression.Body;
            return expressionBody.Member.Name;
        }

        /// <summary>
        /// The stream is static, so disposing any instance closes it for every instance. Nulling
        /// both fields lets the null checks in the constructor and in WriteEntry reopen it.
        /// </summary>
        public void Dispose()
        {
           lock (writerLock)
           if(FileStream !=null)
           {
               StreamWriter.Flush();
               StreamWriter.Close();
               StreamWriter.Dispose();
               FileStream.Close();
               FileStream.Dispose();
               StreamWriter = null;
               FileStream = null;
           }
        }

    }

    /// <summary>
    /// Logger returns true from every one of these hooks.
    /// </summary>
    public interface ILogger
    {
         bool OnFunctionEntry(MethodBase Method, params Expression<Func<object>>[] parameters);
         bool OnFunctionExit(MethodBase Method, params String[] parameters);

         bool OnException(MethodBase Method, Exception ex);

         bool OnFunctionEntry<T>(MethodBase Method, params Expression<Func<T>>[] parameters);
    }
}
