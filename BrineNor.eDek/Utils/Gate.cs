/*
 * Base for the gateway clients. Create picks the test or production subclass. The public methods
 * turn a document string into UTF-8 bytes, and an attachment from base64 into bytes, before
 * passing them to the protected abstract hooks each subclass implements. Results go into the
 * protected fields and are read back through the read-only properties.
 */
using System;

namespace BrineNor.eDek.Utils
{
    abstract class Gate : GateBase
    {
        protected Gate() { }

        public static Gate Create(GateType type)
        {
            Gate gate = null;

            // Any value other than Test or Production, such as a cast integer, leaves gate null,
            // so Create returns null.
            if (type == GateType.Test)
                gate = new GateTest();
            if (type == GateType.Production)
                gate = new GateProd();

            return gate;
        }

        public void SendDocument(string doc)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(doc);

            sendDocument(data);
        }

        public void SendUnsignDocument(string doc)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(doc);

            sendUnsignDocument(data);
        }

        public void SendUnsignVapDocument(string doc)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(doc);

            sendUnsignVapDocument(data);
        }

        public void SendDocumentWithAttachment(string doc, string attach)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(doc);
            // Invalid base64 throws FormatException here, before anything is sent.
            byte[] attachment = Convert.FromBase64String(attach);

            sendDocumentWithAttachment(data, attachment);
        }

        public void RequestUpo(string refid)
        {
            requestUpo(refid);
        }

        protected abstract void sendDocument(byte[] data);
        protected abstract void sendUnsignDocument(byte[] data);
        protected abstract void sendUnsignVapDocument(byte[] data);
        protected abstract void sendDocumentWithAttachment(byte[] data, byte[] attach);
        protected abstract void requestUpo(string refid);

        /// <summary>
        /// Zero and empty strings until a subclass sets them.
        /// </summary>
        protected int _status = 0;
        protected string _statusDescription = "";

        protected string _refid = "";
        protected string _upo = "";

        public int Status
        {
            get { return _status; }
        }
        public string StatusDescription
        {
            get { return _statusDescription; }
        }

        public string RefId
        {
            get { return _refid; }
        }

        public string Upo
        {
            get { return _upo; }
        }
    }
}
