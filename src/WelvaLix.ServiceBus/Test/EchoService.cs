/*
 * Test services built on Processor. EchoService answers Echo with the request string stamped with
 * the current time, and EventSink traces each Notify envelope. The ServiceConfig constructors open
 * the filters at once, while the default constructors leave configuration to the first message.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting.Contexts;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Messages;
using WelvaLix.ServiceBus.Util;

namespace WelvaLix.ServiceBus.Test
{
    public class EchoService : Processor
    {
        #region Constructors
        public EchoService()
            : base()
        {
        }

        public EchoService(ServiceConfig config)
            : base(config)
        {
        }
        #endregion

        [SoapMethod("Echo")]
        public virtual SoapEnvelope Echo(SoapEnvelope envelope)
        {
            // A failure to read the body is echoed as the exception text, and a null string is
            // echoed as Error. The finally block builds the reply in every case, so input hi gives
            // [current time], Echo: hi.
            string text = string.Empty;
            SoapEnvelope response = new SoapEnvelope();

            try
            {
                text = (string)envelope.GetBodyObject(typeof(string));
                if (text == null)
                    text = "Error";
            }
            catch (Exception ex)
            {
                text = ex.Message;
            }

            finally
            {
                response.SetBodyObject(String.Format("[{0}], Echo: {1}", DateTime.Now.ToString(), text));
            }

            return response;
        }
    }

    public class EventSink : Processor
    {
        #region Constructors
        public EventSink()
            : base()
        {
        }

        public EventSink(ServiceConfig config)
            : base(config)
        {
        }
        #endregion

        [SoapMethod("Notify")]
        public virtual void Notify(SoapEnvelope envelope)
        {
            // Notify only traces the envelope and returns nothing, so it suits one-way delivery.
            Trace.WriteLine(WelvaLix.ServiceBus.Util.Helper.OutputXmlLayout(envelope.OuterXml));
        }
    }
}
