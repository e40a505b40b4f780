// Stand-in for the test tool's COM type library, which can't be had here: the interfaces that
// TestComplete5.VSI calls, declared as [ComImport] with members as its callers use them. Nothing here
// implements them; a real tool answers through COM.
using System;
using System.Runtime.InteropServices;

namespace STUNDBLib
{
    public enum TaqRunMode
    {
        qmNormal = 0,
        rmWithNoUserInteraction = 1,
    }

    [ComImport, Guid("148F5A09-EB10-48f9-8229-44D9B6D62007"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITestCompleteCOMManager
    {
        IaqBaseManager Manager { get; }
        ItcIntegration Integration { get; }
        bool Visible { get; set; }
        void Quit();
    }

    [ComImport, Guid("6B6DD4B5-0F9C-4C52-9E62-3B1F0A7E3C11"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IaqBaseManager
    {
        TaqRunMode RunMode { get; set; }
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object get_Managers(Guid id);
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object get_ManagersByString(string id);
    }

    [ComImport, Guid("7851795C-2C1B-4F85-8B40-5BB7C058F3B8"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IaqRegistrationInfo
    {
        bool IsRegistered();
    }

    [ComImport, Guid("D1C2B9E4-3A57-4E0B-8F36-5C1A7E2B9D40"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ItcIntegration
    {
        void RunProjectSuite();
        bool IsRunning();
        void Stop();
    }

    [ComImport, Guid("24B6FA0B-0143-461a-9758-AEB9E9A9428B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ItcProjectSuiteManager
    {
        bool Open(string fileName);
    }

    [ComImport, Guid("A4E7F2C9-58B1-4D6E-9C03-2F8B6D1E7A52"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ItcTestIntegrationManager
    {
        ItcTestIntegrationConfig GetTestConfig();
        void SetTestConfig(ItcTestIntegrationConfig config);
        void ExportLastResult(string exportAdapter, string fileName);
        void GetLastLogDescription(out string description, out int errorCount, out int warningCount);
    }

    [ComImport, Guid("3E9B5C71-D2A4-4F86-B017-6C4E8A2D5F93"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ItcTestIntegrationConfig
    {
        string GetConfigHash();
        int GetTestCount();
        ItcIntegrationTest GetTest(int index);
        ItcIntegrationTest GetTestByMoniker(string moniker);
    }

    [ComImport, Guid("8F1D6A3B-C7E2-4B59-A4D8-1E5F9B7C2A64"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ItcIntegrationTest
    {
        string Name { get; }
        string Moniker { get; }
        string Description { get; }
        bool Enabled { get; set; }
        int ChildCount { get; }
        ItcIntegrationTest get_Child(int index);
    }
}

namespace TCLIBRARY4Interop
{
    [ComImport, Guid("04FA5B4B-ED49-4678-A7CF-975F64D76058"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IaqUIShell
    {
        int MainWindowHandle { get; }
    }
}
