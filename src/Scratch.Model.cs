// TEMPORARY skeleton so the rest compiles; the model helper deletes this file when its real types exist.
namespace Quarirel {
public class Node {} public class RuleSet {} public enum ConnectionMode {Automatic, Global, Tun} public interface ITransport {} public class Session {} public class ClientFailure : System.Exception {}
public class Reply {} public class DeviceRegistration {} public static class DeviceCipher {} public static class DeviceErrors {} public enum LoginAccountType {Unknown, Owner, SubAccount}
}
