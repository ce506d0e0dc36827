// Stand-in for the two services the app reaches and that cannot be had here: the customer
// directory (GetServiceURLs.asmx) and each customer's TMS web service
// (PREFIX/CUSTOMER/TMSAppWebService.svc), plus the customer's ADFS sign-in page and the profile
// service that Azure AD sign-in asks. It listens on the Prefix setting, starts from the DataFile
// setting and keeps what the app sends in memory while it runs. SOAP is read and written with the
// web references' own descriptions of each call.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace TMSApp.Service
{
    public static class Program
    {
        /// <summary>A data file named on the command line stands in for the DataFile setting.</summary>
        public static void Main(string[] args)
        {
            var prefix = ConfigurationManager.AppSettings["Prefix"];
            var data = Data.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DataFile"]));
            var directory = new SoapEndpoint(typeof(TMSApp.Droid.GetServiceURLs.GetServiceURLs), new Directory(data, prefix));
            var services = data.Customers.ToDictionary(c => c.Id.ToLowerInvariant(), c => new SoapEndpoint(typeof(TMSApp.Droid.TMSAppWebService.TMSAppWebService), new TmsService(data, c)));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                    var customer = data.Customers.FirstOrDefault(c => c.Id.Equals(path[0], StringComparison.OrdinalIgnoreCase));
                    if (path[0] == "GetServiceURLs.asmx")
                        directory.Answer(context);
                    else if (customer != null && path.Length == 2 && path[1] == "TMSAppWebService.svc")
                        services[customer.Id.ToLowerInvariant()].Answer(context);
                    else if (customer != null && path.Length == 2 && path[1] == "ADFSLogin.aspx")
                        Write(context, 200, "text/html", "<html><body><form><input type=\"hidden\" id=\"hdUserID\" value=\"" + customer.SignedIn + "\" /></form></body></html>");
                    else if (string.Join("/", path) == "v1.0/me")
                        Profile(context, data);
                    else
                        Write(context, path[0] == "" ? 200 : 404, "text/plain", path[0] == "" ? "TMS stand-in" : "Not found");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.Abort();
                }
            }
        }

        /// <summary>The signed-in account of the customer whose application the bearer token was issued for.</summary>
        static void Profile(HttpListenerContext context, Data data)
        {
            var token = (context.Request.Headers["Authorization"] ?? "").Split(' ').Last();
            var customer = data.Customers.FirstOrDefault(c => c.Sso.TryGetValue("AZURE_APPID", out var app) && app == token && token != "");
            if (customer == null)
                Write(context, 401, "application/json", "{\"error\":\"invalid token\"}");
            else
                Write(context, 200, "application/json", "{\"userPrincipalName\":\"" + customer.SignedIn + "@" + customer.Id.ToLowerInvariant() + ".example\"}");
        }

        internal static void Write(HttpListenerContext context, int status, string type, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Answers the SOAP calls that a web-reference proxy makes, with the proxy's own description of
    /// each call's request and response. Each call goes to the implementation's method of that
    /// name; its parameters are matched by name, its result fills NAMEResult (with
    /// NAMEResultSpecified true), and its ref parameters go back under their names.
    /// </summary>
    class SoapEndpoint
    {
        const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        readonly object implementation;
        readonly Dictionary<string, Operation> operations = new Dictionary<string, Operation>();

        class Operation
        {
            public XmlSerializer Request, Response;
            public string[] RequestNames, ResponseNames;
            public MethodInfo Method;
        }

        public SoapEndpoint(Type proxy, object implementation)
        {
            this.implementation = implementation;
            var importer = new XmlReflectionImporter();
            foreach (var method in proxy.GetMethods())
            {
                var soap = method.GetCustomAttribute<SoapDocumentMethodAttribute>();
                if (soap == null)
                    continue;
                var parameters = method.GetParameters();
                var request = parameters.Where(p => !p.IsOut).Select(p => Member(p.Name, p.ParameterType, p)).ToList();
                var response = parameters.Where(p => p.ParameterType.IsByRef).Select(p => Member(p.Name, p.ParameterType, p)).ToList();
                if (method.ReturnType != typeof(void))
                    response.Insert(0, Member(method.Name + "Result", method.ReturnType, method.ReturnTypeCustomAttributes));
                // One serializer a mapping: mappings of the same shape share a key within one call.
                operations[method.Name] = new Operation
                {
                    Request = XmlSerializer.FromMappings(new XmlMapping[] { importer.ImportMembersMapping(method.Name, soap.RequestNamespace, request.ToArray(), true) })[0],
                    Response = XmlSerializer.FromMappings(new XmlMapping[] { importer.ImportMembersMapping(method.Name + "Response", soap.ResponseNamespace, response.ToArray(), true) })[0],
                    RequestNames = request.Select(m => m.MemberName).ToArray(),
                    ResponseNames = response.Select(m => m.MemberName).ToArray(),
                    Method = implementation.GetType().GetMethod(method.Name)
                };
            }
        }

        static XmlReflectionMember Member(string name, Type type, ICustomAttributeProvider attributes) => new XmlReflectionMember
        {
            MemberName = name,
            MemberType = type.IsByRef ? type.GetElementType() : type,
            XmlAttributes = new XmlAttributes(attributes)
        };

        public void Answer(HttpListenerContext context)
        {
            string body;
            int status = 200;
            try
            {
                body = Call(context.Request.InputStream);
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException ? ex.InnerException : ex;
                status = 500;
                body = "<soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body><soap:Fault><faultcode>soap:Server</faultcode><faultstring>"
                    + System.Security.SecurityElement.Escape(error.Message) + "</faultstring></soap:Fault></soap:Body></soap:Envelope>";
            }
            Program.Write(context, status, "text/xml", body);
        }

        string Call(Stream input)
        {
            var reader = XmlReader.Create(input);
            reader.ReadToDescendant("Body", SoapNs);
            reader.Read();
            reader.MoveToContent();
            var operation = operations[reader.LocalName];
            var values = (object[])operation.Request.Deserialize(reader);
            var named = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
                named[operation.RequestNames[i]] = values[i];
            var parameters = operation.Method.GetParameters();
            var arguments = parameters.Select(p => p.IsOut ? null : named[p.Name]).ToArray();
            var result = operation.Method.Invoke(implementation, arguments);
            for (int i = 0; i < parameters.Length; i++)
                named[parameters[i].Name] = arguments[i];
            named[operation.Method.Name + "Result"] = result;
            named[operation.Method.Name + "ResultSpecified"] = true;
            var output = new StringWriter();
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("soap", "Envelope", SoapNs);
                writer.WriteStartElement("Body", SoapNs);
                operation.Response.Serialize(writer, operation.ResponseNames.Select(n => named[n]).ToArray());
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return output.ToString();
        }
    }
}
