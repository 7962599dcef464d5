using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Метод отложенной задачи (DepositionTask._MethodInfo) в теле BinaryFormatter: .NET 10 не сериализует MethodInfo,
    /// поэтому на обеих платформах пишется тип и имя метода, а при чтении метод находится так же, как в
    /// DepositionTask.CreateObject (GetMethod по имени). Тело, записанное на Mono, читается на .NET 10 и наоборот.
    /// </summary>
    [Serializable]
    public sealed class MethodReference : ISerializable, IObjectReference, ISerializationSurrogate
    {
        private readonly string _type;
        private readonly string _name;

        /// <summary>
        /// Для BinaryFormatter.SurrogateSelector при записи задачи
        /// </summary>
        public static ISurrogateSelector Selector
        {
            get
            {
                var selector = new SurrogateSelector();
                selector.AddSurrogate(typeof(MethodReference).GetMethod(nameof(GetRealObject)).GetType(), new StreamingContext(StreamingContextStates.All), new MethodReference(null, null));
                return selector;
            }
        }

        private MethodReference(string type, string name)
        {
            _type = type;
            _name = name;
        }

        private MethodReference(SerializationInfo info, StreamingContext context) : this(info.GetString("Type"), info.GetString("Name"))
        {
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Type", _type);
            info.AddValue("Name", _name);
        }

        public object GetRealObject(StreamingContext context)
        {
            return Type.GetType(_type, true).GetMethod(_name);
        }

        void ISerializationSurrogate.GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var method = (MethodInfo)obj;
            info.SetType(typeof(MethodReference));
            new MethodReference(method.ReflectedType.AssemblyQualifiedName, method.Name).GetObjectData(info, context);
        }

        object ISerializationSurrogate.SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return new MethodReference(info, context).GetRealObject(context);
        }
    }
}
