/*
 * Acts as a WCF duplex service that links one connected client with in-process handlers. Connect
 * saves the caller's callback channel in a shared field, and Disconnect clears that field only
 * when the caller owns it. Calls arriving from the client through DoExternalAction go to the
 * OnMessage subscribers. SendRisAction pushes messages back through the saved callback, but only
 * while that channel is Opened. Exceptions from either direction are logged and rethrown to the
 * caller.
 */
using System;
using System.ServiceModel;
using System.Net.Security;
using System.Threading;

using Velneto.RISr2.Lib;
using Velneto.RISr2.Lib.LogWriter;

namespace RisExternalCommunication { 
    /// <summary>
    /// A single instance with Multiple concurrency means one object and one ris field serve every
    /// client, and calls may overlap, so methods read the field into a local before using it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    [CallbackBehavior(IncludeExceptionDetailInFaults = true)]
    public class RisExternalCommunication : IRisExternalCommunication {
        public event MessageHandler OnMessage;

        /// <summary>
        /// Holds the most recently connected client's callback; a later Connect overwrites it
        /// without notifying the earlier client.
        /// </summary>
        private IRisExternalCommunicationCallback ris;

        public long Connect() {
            LogManager.Debug("RisPacsIntegration", "Connect() - called");
            ris = OperationContext.Current.GetCallbackChannel<IRisExternalCommunicationCallback>();
            LogManager.Debug("RisPacsIntegration", "Connect() - callback saved");
            return 0;
        }

        public long Disconnect() {
            long retVal = -1;

            IRisExternalCommunicationCallback ris = OperationContext.Current.GetCallbackChannel<IRisExternalCommunicationCallback>();
            IRisExternalCommunicationCallback saved = this.ris;
            // CompareExchange clears the field only if it still holds the saved channel, so a
            // Connect landing between the read and the clear is not wiped out; any other caller
            // gets -1.
            if (null != saved && saved.Equals(ris) && saved == Interlocked.CompareExchange(ref this.ris, null, saved)) {
                retVal = 0;
            }

            return retVal;
        }

        public object DoExternalAction(ref RisExternalMessage msg) {
            try {
                object retVal;
                // With no subscriber the call succeeds and returns 0 instead of failing.
                if (null != OnMessage) {
                    LogManager.Debug("RisPacsIntegration", "DoExternalAction called with message: " + msg);
                    // msg is passed by ref so a handler may replace it; the following log line
                    // shows the possibly replaced message.
                    retVal = OnMessage(ref msg);
                    LogManager.Debug("RisPacsIntegration", String.Format("DoExternalAction retVal = {0} for msg: {1}", (retVal == null ? "null" : retVal.ToString()), msg));
                }
                else {
                    LogManager.Warn("RisPacsIntegration", "DoExternalAction - OnMessage is null during message: " + msg);
                    retVal = 0;
                }
                return retVal;
            }
            catch(Exception e) {
                if (null != msg) {
                    LogManager.Error("RisPacsIntegration", "DoExternalAction - Exception during msg " + msg.ToString(), e);
                } else {
                    LogManager.Error("RisPacsIntegration", "DoExternalAction - Exception during NULL msg", e);
                }
                throw;
            }            
        }

        public object SendRisAction(ref RisExternalMessage msg) { 
            try {
                object retVal;
                // A local copy keeps a concurrent Disconnect from nulling the field between the
                // state check and the call.
                IRisExternalCommunicationCallback ris = this.ris;
                if (IsConnected(ris)) {
                    LogManager.Debug("RisPacsIntegration", "SendRisAction called with message: " + msg);
                    retVal = ris.DoRisAction(ref msg);
                    LogManager.Debug("RisPacsIntegration", "SendRisAction retVal = " + (retVal == null ? "null" : retVal.ToString()));
                }
                else {
                    if(null == ris) {
                        LogManager.Debug("RisPacsIntegration", "SendRisAction - ris is null during message: " + msg);    
                    } else {
                        LogManager.Debug("RisPacsIntegration", String.Format("SendRisAction - ris state is {0} during message: {1}", (ris as ICommunicationObject).State, msg));
                    }                    
                    // -1 tells the sender that no open client was available.
                    retVal = -1;
                }
                return retVal;
            }
            catch(Exception e) {
                if (null != msg) {
                    LogManager.Error("RisPacsIntegration", "SendRisAction - Exception during msg " + msg.ToString(), e);
                } else {
                    LogManager.Error("RisPacsIntegration", "SendRisAction - Exception during NULL msg", e);
                }
                throw;
            }

        }

        private bool IsConnected(IRisExternalCommunicationCallback ris) {
            // Any state other than Opened, such as Faulted or Closed, counts as disconnected.
            return (null != ris && (ris as ICommunicationObject).State == CommunicationState.Opened);
        }
    }
}
