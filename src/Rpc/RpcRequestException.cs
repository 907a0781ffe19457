using System;
using System.Collections.Generic;
#if NETCOREAPP
using System.Runtime.Serialization;
#endif

namespace Obrotro.Networking.WebSocket.Rpc
{
    [Serializable]
#if NETCOREAPP
    public class RpcRequestException : Exception, IRpcRequestInfo
#else
    public class RpcRequestException : Exception
#endif
    {
        public RpcRequestException() : base()
        {
        }

        public RpcRequestException(string message) : base(message)
        {
        }

        public RpcRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }

#if NETCOREAPP
        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected RpcRequestException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            MessageId = info.GetString(nameof(MessageId));
            ServiceId = info.GetString(nameof(ServiceId));
            OperationId = info.GetString(nameof(OperationId));
            Args = (object[])info.GetValue(nameof(Args), typeof(object[]));
            RequestHeaders = (IDictionary<string, string>)info.GetValue(nameof(RequestHeaders), typeof(IDictionary<string, string>));
            Semantic = (RpcSemantics)info.GetValue(nameof(Semantic), typeof(RpcSemantics));
        }

        [Obsolete(DiagnosticId = "SYSLIB0051")]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(MessageId), MessageId);
            info.AddValue(nameof(ServiceId), ServiceId);
            info.AddValue(nameof(OperationId), OperationId);
            info.AddValue(nameof(Args), Args);
            info.AddValue(nameof(RequestHeaders), RequestHeaders);
            info.AddValue(nameof(Semantic), Semantic);
        }
#endif

        internal RpcRequestException SetRequestInfo(IRpcRequestInfo rpcRequestInfo)
        {
            MessageId = rpcRequestInfo.MessageId;
            ServiceId = rpcRequestInfo.ServiceId;
            OperationId = rpcRequestInfo.OperationId;
            Args = rpcRequestInfo.Args;
            RequestHeaders = rpcRequestInfo.RequestHeaders;
            Semantic = rpcRequestInfo.Semantic;
            return this;
        }

        public string MessageId { get; private set; }
        public string ServiceId { get; private set; }
        public string OperationId { get; private set; }
        public object[] Args { get; private set; }
        public IDictionary<string, string> RequestHeaders { get; private set; }
        public RpcSemantics Semantic { get; private set; }
    }

    [Serializable]
    public class RpcOperationIdNotFoundException : RpcRequestException
    {
        public RpcOperationIdNotFoundException() : base()
        { }

        public RpcOperationIdNotFoundException(string message) : base(message)
        { }

        public RpcOperationIdNotFoundException(string message, Exception innerException) : base(message, innerException)
        { }
    }

    [Serializable]
    public class RpcServiceIdNotFoundException : RpcRequestException
    {
        public RpcServiceIdNotFoundException() : base()
        { }

        public RpcServiceIdNotFoundException(string message) : base(message)
        { }

        public RpcServiceIdNotFoundException(string message, Exception innerException) : base(message, innerException)
        { }

#if NETCOREAPP
        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected RpcServiceIdNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
#endif
    }
}
