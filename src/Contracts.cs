/*
 * Declares the WCF duplex contract between outside systems and a RIS client. Inside a required
 * session a caller connects, disconnects or sends actions, and the service calls back DoRisAction
 * on the client. Each message is passed by ref, so the callee can replace it, and each call
 * returns an object result.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Velneto.RISr2.Lib {
    /// <summary>
    /// Has the same shape as DoExternalAction and DoRisAction, so either can be subscribed as a
    /// handler.
    /// </summary>
    public delegate object MessageHandler(ref RisExternalMessage msg);

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IRisExternalCommunicationCallback))]
    public interface IRisExternalCommunication {
        [OperationContract]
        long Connect();

        [OperationContract]
        long Disconnect();

        [OperationContract]
        object DoExternalAction(ref RisExternalMessage msg);
    }

    public interface IRisExternalCommunicationCallback {
        [OperationContract]
        object DoRisAction(ref RisExternalMessage msg);
    }

    [DataContract]
    public class RisExternalMessage {
        /// <summary>
        /// Action is the only serialized member, so it is all that crosses the wire.
        /// </summary>
        [DataMember]
        public string Action { get; set; }

        public override string ToString() {
            return "Action=" + Action;
        }
    }
}
