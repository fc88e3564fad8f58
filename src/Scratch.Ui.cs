// TEMPORARY skeleton so the rest compiles; the UI helper deletes this file when its real types exist.
namespace Quarirel {
public class AnnouncementWindow : System.Windows.Forms.Form {} public static class L {} public static class Theme {} public static class Ui {} public static class Brand {} public static class ExternalBrowser {} public class QuarirelLoopbackRepair : System.Windows.Forms.Form {}
}
