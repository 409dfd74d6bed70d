// Stand-in for the jz agent's JSON-RPC error replies: thrown by a handler, sent as {"error":{"code","message"}}.
namespace JzStub;

internal sealed class JsonRpcStubException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
