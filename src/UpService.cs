/*
 * Proxy for the SOAP update service. Each public method passes its arguments to Invoke under its
 * method name and, where it returns a value, casts element 0 of the result array to the declared
 * type. GetWebResponse stores each answer's announced length in ResponseLength. ProgressExtension
 * reads that length as the total while it copies the answer and reports progress through
 * progressDelegate. cUpdate and the classes after it are the XML shapes of GetUpdate's answer, all
 * in Namespace.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using BrariVia.BusinessLogic.SoapExtension;

namespace BrariVia.de.dalmemex.soap
{
    /// <summary>
    /// Proxy of the SOAP update service, in the form wsdl.exe writes it. Callers always set Url.
    /// </summary>
    [WebServiceBinding(Name = "UpServiceSoap", Namespace = UpService.Namespace)]
    public class UpService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used both as the XML namespace of every request and answer element and as the prefix of
        /// each SOAPAction, so it has to match the service's own namespace.
        /// </summary>
        public const string Namespace = "http://tempuri.org/";

        /// <summary>Receives the progress of each call through ProgressExtension.</summary>
        public ProgressDelegate progressDelegate;

        /// <summary>Length of the last answer as the server announced it, -1 if unknown.</summary>
        internal long ResponseLength = -1;

        /// <summary>
        /// ContentLength is -1 when the answer carries no Content-Length header. ProgressExtension
        /// then reports Math.Max(-1, processed), so after 8192 bytes read the total shown is 8192.
        /// The field is overwritten on each call and is shared by all calls on one proxy instance.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            ResponseLength = response.ContentLength;
            return response;
        }

        [SoapDocumentMethod(Namespace + "GetUpdate", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public cUpdate GetUpdate(int AppId, string debug)
        {
            // Invoke returns the answer's values as an object array whose element 0 is the return
            // value, so an empty Result element yields null here.
            return (cUpdate)this.Invoke("GetUpdate", new object[] { AppId, debug })[0];
        }

        /// <summary>
        /// The bytes come back base64-decoded but otherwise as the service sent them; the service
        /// in this document gzips them.
        /// </summary>
        [SoapDocumentMethod(Namespace + "GetFile", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] GetFile(int AppId, string DebugPfad, string FileName)
        {
            return (byte[])this.Invoke("GetFile", new object[] { AppId, DebugPfad, FileName })[0];
        }

        /// <summary>
        /// No session id travels with the three upload calls, so the service must pair them through
        /// the transport. The service here uses a cookie set by UploadStart, which the proxy only
        /// sends back if its CookieContainer is set.
        /// </summary>
        [SoapDocumentMethod(Namespace + "UploadStart", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UploadStart(string CustId, string AppId)
        {
            this.Invoke("UploadStart", new object[] { CustId, AppId });
        }

        /// <summary>
        /// Index orders the blocks, since the service in this document writes them by ascending
        /// Index.
        /// </summary>
        [SoapDocumentMethod(Namespace + "UploadData", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UploadData(int Index, [XmlElement(DataType = "base64Binary")] byte[] Data)
        {
            this.Invoke("UploadData", new object[] { Index, Data });
        }

        [SoapDocumentMethod(Namespace + "UploadEnd", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UploadEnd()
        {
            this.Invoke("UploadEnd", new object[0]);
        }
    }

    /// <summary>
    /// Arrays whose elements are absent in the XML stay null after deserialization, so readers must
    /// allow for null Files, Plugin and Run.
    /// </summary>
    [XmlType(Namespace = UpService.Namespace)]
    public class cUpdate
    {
        public cFile[] Files;
        public cPlugin[] Plugin;
        public cRun[] Run;
    }

    [XmlType(Namespace = UpService.Namespace)]
    public class cFile
    {
        public string Name;
        public string MD5HASH;
        public DateTime LastWriteTime;
    }

    [XmlType(Namespace = UpService.Namespace)]
    public class cPlugin
    {
        public string Name;
        public cIsInstalled[] IsInstalled;
        public string DownloadPfad;
        public cRun[] Run;
        public string Parameter;
    }

    [XmlType(Namespace = UpService.Namespace)]
    public class cIsInstalled
    {
        public string Pfad;
        public string Type;
    }

    [XmlType(Namespace = UpService.Namespace)]
    public class cRun
    {
        public string Name;
        public string Parameter;
        public string Typ;
        public string Pfad;
    }
}
