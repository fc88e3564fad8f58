// TEMPORARY skeleton so the rest compiles; the core-plumbing helper deletes this file when its real types exist.
namespace Quarirel {
public enum ProxyQueryOption {} public class PortOwners {} public interface IPreparableConnection {} public interface IPersistentConnection {} public interface IFastConnection {} public interface IConnection {}
public class CoreTrafficDiagnostics {} public static class PortOwnership {} public static class ProcessJob {} public static class VersionCheck {} public static class PortableUpdate {}
}
namespace v2rayN { public class Job {} public static class Utils {} }
