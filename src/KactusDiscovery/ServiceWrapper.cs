using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the channel to the app server: valueA is its host, valueB its port, and the address
    /// ends in the contract's name without its leading I. net.tcp carries the session that the
    /// contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name.Substring(1)));
            TiposConocidos.Aplicar(factory.Endpoint);
            Channel = factory.CreateChannel();
        }
    }

    /// <summary>
    /// Mono's message formatter does not hand an operation's ServiceKnownType list to its
    /// serializer, so an object[] inside a parameter typed object cannot cross. This behavior
    /// passes each operation's KnownTypes; the app server's host uses it as well.
    /// </summary>
    public class TiposConocidos : DataContractSerializerOperationBehavior
    {
        private OperationDescription operacion;

        public TiposConocidos(OperationDescription operation) : base(operation)
        {
            operacion = operation;
        }

        public static void Aplicar(ServiceEndpoint endpoint)
        {
            foreach (var operacion in endpoint.Contract.Operations)
            {
                operacion.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operacion.Behaviors.Add(new TiposConocidos(operacion));
            }
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, (knownTypes ?? new List<Type>()).Concat(operacion.KnownTypes).ToList());
        }
    }
}
