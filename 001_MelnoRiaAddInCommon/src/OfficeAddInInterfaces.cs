/*
 * Declares the COM contracts through which Office drives an add-in: the connection lifecycle with
 * its connect and disconnect modes, the handoff of a task pane factory and the request for ribbon
 * XML, plus a plain .NET interface for the ribbon callbacks. The COM interfaces are dual, so
 * Office may call by vtable slot or by DispId, and member order, ids and enum values must stay as
 * they are.
 */
using System;
using System.Runtime.InteropServices;

namespace MelnoRia.AddIn.Common
{
    // The Office add-in interfaces come from our own [ComImport] declarations (no Interop
    // assemblies referenced), with their standard IIDs, dispatch ids and values.

    public enum ExtConnectMode
    {
        /// <summary>
        /// Office passes these modes as plain integers, so renumbering breaks the mapping.
        /// </summary>
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3,
        ext_cm_Solution = 4,
        ext_cm_UISetup = 5,
    }

    public enum ExtDisconnectMode
    {
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1,
        ext_dm_UISetupComplete = 2,
        ext_dm_SolutionClosed = 3,
    }

    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Member order fixes the vtable slot, so OnConnection must stay first.
        /// </summary>
        [DispId(1)]
        void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object application, ExtConnectMode connectMode, [MarshalAs(UnmanagedType.IDispatch)] object addInInst, ref Array custom);

        [DispId(2)]
        void OnDisconnection(ExtDisconnectMode removeMode, ref Array custom);

        [DispId(3)]
        void OnAddInsUpdate(ref Array custom);

        [DispId(4)]
        void OnStartupComplete(ref Array custom);

        [DispId(5)]
        void OnBeginShutdown(ref Array custom);
    }

    [ComImport]
    [Guid("000C033E-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICustomTaskPaneConsumer
    {
        /// <summary>
        /// The factory arrives as IDispatch because no typed interop interface is declared for it.
        /// </summary>
        [DispId(1)]
        void CTPFactoryAvailable([MarshalAs(UnmanagedType.IDispatch)] object ctpFactoryInst);
    }

    [ComImport]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// Office passes the ribbon id and uses the returned string as that ribbon's XML.
        /// </summary>
        [DispId(1)]
        string GetCustomUI(string ribbonId);
    }

    /// <summary>The ribbon callbacks that AssistRibbon's XML names (onLoad, onAction, getPressed).</summary>
    public interface IGarvarioRibbonHost
    {
        void OnRibbonLoad(object ribbonUi);

        void OnToggleAssistPane(object? control, bool pressed);

        bool GetAssistPanePressed(object? control);
    }
}
