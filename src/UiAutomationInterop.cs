/*
 * Declares COM interfaces for Windows UI Automation. Each interface lists only its leading
 * methods, in vtable order, and UiaPoint is passed by value to ElementFromPoint.
 */
namespace Dadeum;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// UI Automation COM 인터페이스의 앞부분 — 메서드 순서가 vtable 순서다.
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
interface IUIAutomation
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing. Callers must check it,
    /// because out values are meaningful only on success.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int CompareElements(IUIAutomationElement first, IUIAutomationElement second, out int same);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int CompareRuntimeIds(IntPtr first, IntPtr second, out int same);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRootElement(out IUIAutomationElement root);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ElementFromHandle(IntPtr window, out IUIAutomationElement element);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ElementFromPoint(UiaPoint point, out IUIAutomationElement element);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetFocusedElement(out IUIAutomationElement element);
}

/// <summary>
/// Only the leading vtable slots are declared here, so methods may be appended but never reordered
/// or inserted.
/// </summary>
[ComImport]
[Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IUIAutomationElement
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetFocus();
    /// <summary>
    /// The runtime ID arrives as a SAFEARRAY of VT_I4 and is marshalled into an int array.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeId([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] out int[] runtimeId);
}

/// <summary>
/// The layout must match the native point: two 32-bit ints in X, Y order.
/// </summary>
struct UiaPoint
{
    public int X;
    public int Y;
}
