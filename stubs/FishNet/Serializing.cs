// Stand-in for FishNet.Serializing: the reader and writer the network would pass around; nothing is serialized by a host in one process.
namespace FishNet.Serializing
{
    public class Reader { }
    public class Writer { }
}
