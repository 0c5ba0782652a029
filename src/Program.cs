/*
 * Hosts one service instance on a net.tcp endpoint with transport security off, using the first
 * argument as the address or a fixed default. It runs until a line arrives on standard input, or
 * that input ends.
 */
using System;
using System.ServiceModel;

using Velneto.RISr2.Lib;

namespace RisExternalCommunication {
    public static class Program {
        public static void Main(string[] args) {
            string address = args.Length > 0 ? args[0] : "net.tcp://localhost:8523/RisExternalCommunication";
            RisExternalCommunication service = new RisExternalCommunication();
            // An action handed to DoExternalAction goes on to the connected RIS client.
            service.OnMessage += service.SendRisAction;
            // The host wraps this one instance, so every session shares it and its subscribed
            // handler.
            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IRisExternalCommunication), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            Console.WriteLine("Listening on " + address);
            // ReadLine also returns when standard input is closed, which is how the end-to-end
            // test stops the process.
            Console.ReadLine();
            host.Close();
        }
    }
}
