using System.Threading.Tasks;

namespace PowerDesktop {
/// <summary>
/// The garden server as the model sees it. A null body is a read (GET); any other body is a write
/// (POST) that carries its own requestId. The reply's State must belong to AccountId.
/// </summary>
internal interface IGardenAuthority { string AccountId{get;} Task<GardenReply> Send(string path,object body); }
}
