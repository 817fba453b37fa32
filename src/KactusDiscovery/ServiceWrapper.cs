using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Abre el canal de sesión hacia el servicio del servidor de aplicaciones
    /// </summary>
    /// <typeparam name="T">Contrato del servicio</typeparam>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// Canal por el que se invocan las operaciones del contrato
        /// </summary>
        public T Channel { get; private set; }

        /// <param name="valueA">host:puerto del servidor de aplicaciones</param>
        /// <param name="valueB">nombre del servicio</param>
        public ServiceWrapper(String valueA, String valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), "net.tcp://" + valueA + "/" + valueB);
            SerializadorTiposConocidos.Aplicar(factory.Endpoint);
            Channel = factory.CreateChannel();
        }
    }

    /// <summary>
    /// Serializador que entrega a cada operación los tipos conocidos del contrato
    /// ([ServiceKnownType(typeof(object[]))]): el WCF de Mono no los pasa a las operaciones
    /// sincrónicas, y AS_GetProviderNames, que también devuelve un object[], no los declara
    /// </summary>
    public class SerializadorTiposConocidos : DataContractSerializerOperationBehavior
    {
        private readonly IList<Type> tiposConocidos;

        public SerializadorTiposConocidos(OperationDescription operacion, IList<Type> tiposConocidos) : base(operacion)
        {
            this.tiposConocidos = tiposConocidos;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, tiposConocidos);
        }

        /// <summary>
        /// Reemplaza el serializador de cada operación del endpoint
        /// </summary>
        public static void Aplicar(ServiceEndpoint endpoint)
        {
            List<Type> tipos = endpoint.Contract.Operations.SelectMany(o => o.KnownTypes).Distinct().ToList();
            foreach (OperationDescription operacion in endpoint.Contract.Operations)
            {
                operacion.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operacion.Behaviors.Add(new SerializadorTiposConocidos(operacion, tipos));
            }
        }
    }
}
