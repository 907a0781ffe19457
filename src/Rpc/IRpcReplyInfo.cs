/*
 * Describes a call's reply: what kind it is, its headers, and a result or an exception.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// None is the zero value, so an unset reply type reads as None.
    /// </summary>
    public enum RpcReplyTypes
    {
        None,
        Result,
        Exception,
        Cancelled,
    }

    public interface IRpcReplyInfo
    {
        RpcReplyTypes ReplyType { get; }

        IDictionary<string, string> ReplyHeaders { get; }

        object Result { get; }
        Exception Exception { get; }
    }
}
