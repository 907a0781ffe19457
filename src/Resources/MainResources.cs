/*
 * Supplies the exception message texts as get-only properties that return constant strings. Two of
 * them are format strings that must be filled in before use.
 */
namespace Obrotro.Networking.WebSocket.Resources
{
    /// <summary>
    /// Exception messages.
    /// </summary>
    internal static class MainResources
    {
        internal static string DatagramClient_Exception_AlreadyStarted
        {
            get { return "The client is already started."; }
        }

        /// <summary>
        /// Used when a start is attempted while a stop is still completing, which is a separate
        /// case from the already-started one above.
        /// </summary>
        internal static string DatagramClient_Exception_StopAsyncInProgress
        {
            get { return "The client cannot start while a previous stop has not completed."; }
        }

        /// <summary>Format string; {0} is the operation id.</summary>
        internal static string WebSocketDynamicProxyFactory_Exception_DuplicateOperationContractAttributeNameProperty
        {
            get { return "More than one operation uses the operation id '{0}'. Give each operation a unique OperationContractAttribute.Name."; }
        }

        /// <summary>Format string; {0} is the method key.</summary>
        internal static string WebSocketDynamicProxyFactory_Exception_OverloadWithSameNumberOfParametersNotSupportedByDynamicProxy
        {
            // Reported for overloads that share a parameter count; the text implies that overloads
            // differing in count are accepted.
            get { return "The dynamic proxy does not support overloads with the same number of parameters ('{0}')."; }
        }
    }
}
