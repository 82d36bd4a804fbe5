/*
 * Serves one HTTP GET operation that reads an ID card from a reader driven by the native
 * Sdtapi.dll and returns the card fields and photo as a JSON stream. The public ReadCard echoes an
 * allowed CORS origin and compares the caller's password with DesEncrypt of a configured secret
 * plus today's date. Only on a match does it call the parameterless ReadCard. That method opens
 * the reader, authenticates and reads the card, then loads photo.bmp from the DLL's folder through
 * GetCurPath. It packs everything into a one-row DataTable and turns it into JSON through ToJson.
 * Every failure comes back as JSON with success false.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Runtime.InteropServices;
using System.Data;
using Lorvania;
using System.Security.Cryptography;
using System.IO;
using System.Configuration;

namespace WS_WorkerDriver
{
    [ServiceContract]
    public interface IService_Driver
    {
        /// <summary>
        /// WebGet maps GET /ReadCard?passWord=... onto this method. Because it returns a Stream,
        /// WCF writes the bytes as they are instead of serializing a result object.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ReadCard?passWord={passWord}")]
        Stream ReadCard(string passWord);
    }

    /// <summary>
    /// Allowed lets the service run whether or not the hosting configuration turns on ASP.NET
    /// compatibility.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Service_Driver : IService_Driver
    {
        /// <summary>
        /// ReadCard() calls these in a fixed order: InitComm, Authenticate, ReadBaseInfos, then
        /// CloseComm. It treats a return value of 1 as success.
        /// </summary>
        [DllImport("Sdtapi.dll", EntryPoint = "InitComm")]
        static extern int InitComm(int iPort);

        [DllImport("Sdtapi.dll", EntryPoint = "Authenticate")]
        static extern int Authenticate();

        /// <summary>
        /// Each StringBuilder is a buffer the caller allocates and the native code fills.
        /// </summary>
        [DllImport("Sdtapi.dll", EntryPoint = "ReadBaseInfos")]
        static extern int ReadBaseInfos(StringBuilder Name, StringBuilder Gender, StringBuilder Folk, StringBuilder BirthDay, StringBuilder Code,
           StringBuilder Address, StringBuilder Agency, StringBuilder ExpireStart, StringBuilder ExpireEnd);

        [DllImport("Sdtapi.dll", EntryPoint = "CloseComm")]
        static extern int CloseComm();

        [DllImport("Sdtapi.dll", EntryPoint = "ReadBaseMsg")]
        static extern int ReadBaseMsg(byte[] pMsg, ref int len);

        [DllImport("Sdtapi.dll", EntryPoint = "ReadBaseMsgW")]
        static extern int ReadBaseMsgW(byte[] pMsg, ref int len);

        [DllImport("Sdtapi.dll", EntryPoint = "CVR_GetSAMID")]
        static extern int CVR_GetSAMID(char SAMID);

        [DllImport("kernel32.dll")]
        static extern int Beep(int dwFreq, int dwDuration);

        /// <summary>
        /// GetCurPath uses this and GetModuleFileName to find where Sdtapi.dll was loaded from.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32.dll")]
        static extern uint GetModuleFileName(IntPtr hModule, [Out] StringBuilder lpszFileName, int nSize);

        /// <summary>
        /// 获取身份证信息服务接口
        /// </summary>
        /// <param name="passWord">密钥</param>
        /// <returns></returns>
        public Stream ReadCard(string passWord)
        {
            // The Origin is echoed back only if it exactly matches one entry of the
            // comma-separated AllowedOrigins setting, so a space after a comma becomes part of
            // that entry. Requests without an Origin header get no CORS header.
            string url = WebOperationContext.Current.IncomingRequest.Headers["Origin"];
            if (url != null && ConfigurationManager.AppSettings["AllowedOrigins"].Split(',').Contains(url))
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", url);
            }

            // The expected password is DesEncrypt of the PassWordSecret setting followed by
            // today's local date as eight yyyyMMdd digits. It therefore changes at local midnight,
            // and the client must build the same string and encryption.
            string rejected = "{\"success\":false, \"result\":\"密钥校验不通过！" + passWord + "\"}";

            //密钥校验
            if (DesEncrypt(ConfigurationManager.AppSettings["PassWordSecret"] + DateTime.Now.ToString("yyyyMMdd")).Equals(passWord))
            {
                //读取身份证信息
                return new MemoryStream(Encoding.UTF8.GetBytes(ReadCard()));//输出数据

            }
            else
            {
                // Both outcomes return UTF-8 JSON bytes. A failed check is reported in the body,
                // not through an HTTP error status.
                return new MemoryStream(Encoding.UTF8.GetBytes(rejected));//输出数据
            }
        }

        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="str">要加密的明文</param>
        /// <returns></returns>

        public string DesEncrypt(string str)
        {
            if (Utilities.IsEmpty(str))
            {
                return "";
            }
            // The IV is fixed, so the same key and input always give the same output, and the
            // password comparison depends on that.
            byte[] iv = new byte[] { 0X12, 0X34, 0X56, 0X78, 0X90, 0XAB, 0XCD, 0XEF };
            // DES needs an 8-byte key, so the DesKey setting must encode to exactly 8 UTF-8 bytes
            // or CreateEncryptor throws.
            byte[] key = Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["DesKey"]);
            byte[] inputByteArray = Encoding.UTF8.GetBytes(str);
            MemoryStream mStream = new MemoryStream();
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            using (ICryptoTransform encryptor = des.CreateEncryptor(key, iv))
            using (CryptoStream cStream = new CryptoStream(mStream, encryptor, CryptoStreamMode.Write))
            {
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock adds the default PKCS7 padding, which pads the length to the
                // next multiple of 8 above it. For example, a 12-byte input gives 16 bytes and 24
                // Base64 characters, and a 16-byte input gives 24 bytes.
                cStream.FlushFinalBlock();
                // Each '+' in the Base64 becomes 'A', so the value has no '+', which a query
                // string would read as a space. Any client computing the password must make the
                // same substitution.
                return Convert.ToBase64String(mStream.ToArray()).Replace("+", "A");
            }
        }


        /// <summary>
        /// 读取身份证信息
        /// </summary>
        /// <returns></returns>
        public string ReadCard()
        {
            // Returns a JSON object string in every case, either the card data or a failure
            // message.
            string s = "";
            try
            {

                // These capacities set the buffer sizes handed to ReadBaseInfos, so each field the
                // library writes must fit in its buffer.
                StringBuilder Name = new StringBuilder(31);
                StringBuilder Gender = new StringBuilder(3);
                StringBuilder Folk = new StringBuilder(10);
                StringBuilder BirthDay = new StringBuilder(9);
                StringBuilder Code = new StringBuilder(19);
                StringBuilder Address = new StringBuilder(71);
                StringBuilder Agency = new StringBuilder(31);
                StringBuilder ExpireStart = new StringBuilder(9);
                StringBuilder ExpireEnd = new StringBuilder(9);

                // Any InitComm result other than 1 is reported as the reader not being connected.
                int initResult = InitComm(1001);
                if (initResult != 1)
                {
                    s = "{\"success\":false, \"result\":\"阅读设备未连接,请插入设备并安装设备驱动！\"}";
                    return s;
                }
                else
                {
                    int authResult = Authenticate();
                    if (authResult != 1)
                    {
                        // Each non-1 result after a successful InitComm closes the port before
                        // returning, so the next request can open it again.
                        CloseComm();
                        s = "{\"success\":false, \"result\":\"身份证认证失败，请重新放入身份证！\"}";
                        return s;
                    }
                    else
                    {
                        int result = ReadBaseInfos(Name, Gender, Folk, BirthDay, Code, Address, Agency, ExpireStart, ExpireEnd);//读取证件信息

                        if (result != 1)
                        {
                            CloseComm();
                            s = "{\"success\":false, \"result\":\"身份证读取失败！\"}";
                            return s;
                        }
                        else
                        {
                            //***识别到身份证,发出提示声音
                            Beep(2047, 200);
                            // The port is closed before the result is built, so reading the photo
                            // and building the JSON happen with the reader already closed.
                            CloseComm();

                            //***读取到的是身份证信息
                            DataTable dt = new DataTable();
                            // The column order here sets the key order of the JSON object the
                            // caller receives.
                            dt.Columns.Add("success", Type.GetType("System.Boolean"));
                            dt.Columns.Add("Name", Type.GetType("System.String"));
                            dt.Columns.Add("Gender", Type.GetType("System.String"));
                            dt.Columns.Add("Folk", Type.GetType("System.String"));
                            dt.Columns.Add("BirthDay", Type.GetType("System.String"));
                            dt.Columns.Add("Code", Type.GetType("System.String"));
                            dt.Columns.Add("Address", Type.GetType("System.String"));
                            dt.Columns.Add("Agency", Type.GetType("System.String"));
                            dt.Columns.Add("ExpireStart", Type.GetType("System.String"));
                            dt.Columns.Add("ExpireEnd", Type.GetType("System.String"));
                            dt.Columns.Add("image", Type.GetType("System.String"));

                            // Exactly one row is added, and ToJson's array output is reduced to
                            // that single object further down.
                            dt.Rows.Add(dt.NewRow());
                            dt.Rows[0]["success"] = true;
                            // Leading and trailing whitespace is trimmed from every text field the
                            // reader returned.
                            dt.Rows[0]["Code"] = Code.ToString().Trim();
                            dt.Rows[0]["Name"] = Name.ToString().Trim();
                            dt.Rows[0]["Gender"] = Gender.ToString().Trim();
                            dt.Rows[0]["Folk"] = Folk.ToString().Trim();
                            dt.Rows[0]["BirthDay"] = BirthDay.ToString().Trim();
                            dt.Rows[0]["Address"] = Address.ToString().Trim();
                            dt.Rows[0]["Agency"] = Agency.ToString().Trim();
                            dt.Rows[0]["ExpireStart"] = ExpireStart.ToString().Trim();
                            dt.Rows[0]["ExpireEnd"] = ExpireEnd.ToString().Trim();

                            string dllPath = GetCurPath();
                            // photo.bmp is read from the folder Sdtapi.dll was loaded from; for
                            // example C:\App\Sdtapi.dll gives C:\App\photo.bmp. If the file is
                            // missing, ReadAllBytes throws and the catch returns a failure.
                            byte[] Pic = File.ReadAllBytes(dllPath.Substring(0, dllPath.LastIndexOf('\\')) + "\\photo.bmp");
                            dt.Rows[0]["image"] = Convert.ToBase64String(Pic);

                            // ToJson yields an array holding one object. Removing every '[' and
                            // ']' leaves a bare object, but it also removes those characters from
                            // any field value.
                            return ToJson(dt).Replace("[", "").Replace("]", "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure JSON with the exception message appended to the
                // result text.
                s = "{\"success\":false, \"result\":\"身份证读取失败！" + ex.Message + "\"}";
                return s;
            }
        }

        /// <summary>
        /// 获取动态链接库文件路径
        /// </summary>
        /// <returns></returns>
        public string GetCurPath()
        {
            //"Sdtapi.dll" 是dll文件的名称
            IntPtr moduleHandle = GetModuleHandle("Sdtapi.dll");
            StringBuilder filename = new StringBuilder(1000);
            int nSize = 10000;
            // Sdtapi.dll is already loaded by the P/Invoke calls ReadCard() makes first. If the
            // handle were zero, GetModuleFileName would return the path of this process's
            // executable instead.
            GetModuleFileName(moduleHandle, filename, nSize);
            return filename.ToString(); //在这里返回完整的路径
        }

        /// <summary>
        ///  DataTable转换为Json,只做二层处理
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public  string ToJson(DataTable dt)
        {
            // Json.NET writes a DataTable as an array of row objects keyed by column name, like
            // [{"success":true,"Name":"..."}].
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(dt);
            // Every backslash is stripped from the JSON, including escape characters inside string
            // values.
            return jsonString.Replace(@"\", "");
        }

    }
}
