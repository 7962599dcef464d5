// Stand-in for WCF's server side System.ServiceModel.ServiceHost, which .NET 10 does not have (the NuGet
// System.ServiceModel.* packages are client-only). Only what GameController calls: one BasicHttpBinding
// endpoint, answered as SOAP 1.1 over HTTP (text, UTF-8) by an HttpListener on the endpoint's address.
// Operations of the contract are invoked on a new service instance a call; parameters and results go
// through DataContractSerializer as WCF's default formatter writes them. On net48 the framework's own
// System.ServiceModel is used, so this file is compiled for .NET 10 only.
#if NET
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public class ServiceHost
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly Type _serviceType;
        private Type _contract;
        private Uri _address;
        private HttpListener _listener;

        public CommunicationState State { get; private set; } = CommunicationState.Created;

        public event EventHandler Faulted;

        public ServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            _serviceType = serviceType;
            if (baseAddresses != null && baseAddresses.Length > 0) _address = baseAddresses[0];
        }

        public void AddServiceEndpoint(Type implementedContract, Binding binding, Uri address)
        {
            _contract = implementedContract;
            _address = address;
        }

        public void Open()
        {
            if (State != CommunicationState.Created)
                throw new CommunicationObjectFaultedException("ServiceHost is " + State);
            string prefix = _address.GetLeftPart(UriPartial.Path);
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            _listener.Start();
            State = CommunicationState.Opened;
            new Thread(Listen) { IsBackground = true, Name = "ServiceHost " + prefix }.Start();
        }

        public void Close()
        {
            if (State == CommunicationState.Closed) return;
            State = CommunicationState.Closed;
            try { _listener?.Close(); } catch (ObjectDisposedException) { }
        }

        private void Listen()
        {
            while (State == CommunicationState.Opened)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception)
                {
                    if (State != CommunicationState.Opened) return;
                    State = CommunicationState.Faulted;
                    Faulted?.Invoke(this, EventArgs.Empty);
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string ns = _contract.GetCustomAttribute<ServiceContractAttribute>()?.Namespace ?? "http://tempuri.org/";
            string reply;
            try
            {
                XDocument request = XDocument.Load(context.Request.InputStream);
                XElement call = request.Root.Element(XName.Get("Body", SoapNs)).Elements().First();
                MethodInfo method = _contract.GetMethod(call.Name.LocalName);
                if (method == null) throw new ActionNotSupportedException(call.Name.LocalName);
                object[] args = method.GetParameters().Select(p =>
                {
                    XElement arg = call.Element(XName.Get(p.Name, ns));
                    if (arg == null) return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                    using (XmlReader reader = arg.CreateReader())
                        return new DataContractSerializer(p.ParameterType, p.Name, ns).ReadObject(reader);
                }).ToArray();
                object result = method.Invoke(Activator.CreateInstance(_serviceType), args);
                XElement response = new XElement(XName.Get(method.Name + "Response", ns));
                if (method.ReturnType != typeof(void))
                {
                    var doc = new XDocument();
                    using (XmlWriter writer = doc.CreateWriter())
                        new DataContractSerializer(method.ReturnType, method.Name + "Result", ns).WriteObject(writer, result);
                    response.Add(doc.Root);
                }
                reply = Envelope(response);
                context.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                reply = Envelope(new XElement(XName.Get("Fault", SoapNs),
                    new XElement("faultcode", "s:Client"), new XElement("faultstring", inner.Message)));
                context.Response.StatusCode = 500;
            }
            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Envelope(XElement content)
        {
            return new XElement(XName.Get("Envelope", SoapNs), new XAttribute(XNamespace.Xmlns + "s", SoapNs),
                new XElement(XName.Get("Body", SoapNs), content)).ToString(SaveOptions.DisableFormatting);
        }
    }
}
#endif
