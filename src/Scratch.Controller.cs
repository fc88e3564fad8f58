// TEMPORARY skeleton so the rest compiles; removed when Controller exists.
namespace Quarirel { public class Controller {} public class Preferences {} }
