using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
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

        /// <param name="direccion">host:puerto del servidor de aplicaciones</param>
        /// <param name="servicio">nombre del servicio</param>
        public ServiceWrapper(String direccion, String servicio)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), "net.tcp://" + direccion + "/" + servicio);
            SerializadorTiposConocidos.Aplicar(factory.Endpoint);
            Channel = (T)new CanalSesion<T>(factory.CreateChannel()).GetTransparentProxy();
        }
    }

    /// <summary>
    /// Canal que da a las fallas de la sesión de Mono la forma que tienen en WCF: cuando el
    /// servidor cierra la sesión Mono lanza TimeoutException antes del plazo, y cuando la conexión
    /// ya no sirve IOException; aquí ambas son CommunicationException. Tras ellas o tras un tiempo
    /// agotado el canal queda Faulted, como en WCF, donde en ese estado solo Abort funciona
    /// </summary>
    internal class CanalSesion<T> : RealProxy, IRemotingTypeInfo
    {
        private readonly object canal;
        private bool fallido;

        public CanalSesion(object canal) : base(typeof(T))
        {
            this.canal = canal;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInstanceOfType(canal);
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage llamada = (IMethodCallMessage)msg;
            if (fallido && llamada.MethodName == "get_State")
                return new ReturnMessage(CommunicationState.Faulted, null, 0, null, llamada);
            if (fallido && llamada.MethodName != "Abort")
                return new ReturnMessage(new CommunicationObjectFaultedException("El canal quedó en estado Faulted"), llamada);
            object[] argumentos = llamada.Args;
            DateTime inicio = DateTime.UtcNow;
            try
            {
                object resultado = llamada.MethodBase.Invoke(canal, argumentos);
                return new ReturnMessage(resultado, argumentos, argumentos.Length, llamada.LogicalCallContext, llamada);
            }
            catch (TargetInvocationException ex)
            {
                Exception error = ex.InnerException;
                if (error is TimeoutException || error is IOException)
                {
                    fallido = true;
                    if (error is IOException || DateTime.UtcNow - inicio < ((IContextChannel)canal).OperationTimeout)
                        error = new CommunicationException(error is TimeoutException ? "El servidor de aplicaciones cerró la sesión" : error.Message, error);
                }
                return new ReturnMessage(error, llamada);
            }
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
