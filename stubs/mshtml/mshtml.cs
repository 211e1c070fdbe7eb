// Stand-in for the MSHTML interop assembly (Microsoft.mshtml, not served by any registry here):
// only the members BatteryTester_BT1100 calls, declared as the dispatch interfaces Windows
// publishes (same IIDs), so the casts hold against the WebBrowser's document on Windows.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("3050F485-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        IHTMLElementCollection getElementsByName(string v);
    }

    [ComImport, Guid("3050F21F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElementCollection
    {
        int length { get; }

        object item(object name);
    }

    [ComImport, Guid("3050F2BC-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLOptionButtonElement
    {
        bool @checked { get; }
    }

    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        string id { get; }
    }
}
