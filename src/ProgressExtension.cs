using System;
using System.IO;
using System.Web.Services;
using System.Web.Services.Configuration;
using System.Web.Services.Protocols;
using BrariVia.de.dalmemex.soap;

namespace BrariVia.BusinessLogic.SoapExtension
{
    public delegate void ProgressDelegate(object sender, ProgressEventArgs e);

    public enum ProgressState
    {
        sending,
        receiving
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(ProgressState state, long processedSize, long totalSize)
        {
            State = state;
            ProcessedSize = processedSize;
            TotalSize = totalSize;
        }

        public ProgressState State { get; private set; }
        public long ProcessedSize { get; private set; }
        public long TotalSize { get; private set; }
    }

    /// <summary>
    /// Reports to the progressDelegate of an UpService how much of a request is sent
    /// and how much of the answer has arrived.
    /// </summary>
    public class ProgressExtension : System.Web.Services.Protocols.SoapExtension
    {
        private Stream oldStream;
        private Stream newStream;

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return null;
        }

        public override object GetInitializer(Type serviceType)
        {
            return null;
        }

        public override void Initialize(object initializer)
        {
        }

        public override Stream ChainStream(Stream stream)
        {
            oldStream = stream;
            newStream = new MemoryStream();
            return newStream;
        }

        public override void ProcessMessage(SoapMessage message)
        {
            SoapClientMessage clientMessage = message as SoapClientMessage;
            UpService service = clientMessage == null ? null : clientMessage.Client as UpService;
            switch (message.Stage)
            {
                case SoapMessageStage.AfterSerialize:
                    newStream.Position = 0;
                    Copy(newStream, oldStream, newStream.Length, ProgressState.sending, service);
                    break;
                case SoapMessageStage.BeforeDeserialize:
                    Copy(oldStream, newStream, service == null ? -1 : service.ResponseLength, ProgressState.receiving, service);
                    newStream.Position = 0;
                    break;
            }
        }

        private static void Copy(Stream from, Stream to, long totalSize, ProgressState state, UpService service)
        {
            byte[] buffer = new byte[8192];
            long processed = 0;
            int size;
            while ((size = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, size);
                processed += size;
                if (service != null && service.progressDelegate != null)
                {
                    service.progressDelegate(service, new ProgressEventArgs(state, processed, Math.Max(totalSize, processed)));
                }
            }
        }
    }
}

namespace BrariVia.BusinessLogic.SoapExtension.SoapExtensionLib
{
    public class RegisterSOAP
    {
        /// <summary>
        /// Registers a SoapExtension for the SOAP client calls of this process; it takes effect for
        /// proxy types first used after the call. Registering the same type again does nothing.
        /// </summary>
        public static void RegisterSoapExtension(Type type, int priority, PriorityGroup group)
        {
            // The very first WebServicesSection.Current of a process is a throwaway instance; what is added
            // to it is lost, so it is fetched once before the cached instance is changed.
            WebServicesSection current = WebServicesSection.Current;
            current = WebServicesSection.Current;
            foreach (SoapExtensionTypeElement element in current.SoapExtensionTypes)
            {
                if (element.Type == type) return;
            }
            current.SoapExtensionTypes.Add(new SoapExtensionTypeElement(type, priority, group));
        }
    }
}
