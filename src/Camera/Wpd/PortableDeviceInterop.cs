/*
 * Declares COM interfaces for Windows Portable Devices, used to open a device, send commands and
 * list connected devices. Because each one derives from `IUnknown`, methods must stay in the exact
 * native vtable order: removing or reordering any of them makes calls land on the wrong slot.
 */
using System.Runtime.InteropServices;

namespace NorlaZa.Borne.Camera.Wpd;

[ComImport]
[Guid("625E2DF8-6392-4CF0-9AD1-3CFA5F17775C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevice
{
    /// <summary>
    /// Takes the device's PnP identifier and a client-information values object.
    /// </summary>
    void Open([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, [MarshalAs(UnmanagedType.Interface)] IPortableDeviceValues pClientInfo);
    void SendCommand(uint dwFlags, [MarshalAs(UnmanagedType.Interface)] IPortableDeviceValues pParameters, [MarshalAs(UnmanagedType.Interface)] out IPortableDeviceValues ppResults);
    /// <summary>
    /// Several outputs come back as raw `nint` pointers, which the caller has to marshal and
    /// release itself.
    /// </summary>
    void Content(out nint ppContent);
    void Capabilities(out nint ppCapabilities);
    void Cancel();
    void Close();
    void Advise(uint dwFlags, nint pCallback, nint pParameters, out nint ppszCookie);
    void Unadvise([MarshalAs(UnmanagedType.LPWStr)] string pszCookie);
    void GetPnPDeviceID(out nint ppszPnPDeviceID);
}

[ComImport]
[Guid("A1567595-4C2F-4574-A6FA-ECEF917B9A40")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceManager
{
    /// <summary>
    /// `PreserveSig` makes the HRESULT come back as the return value instead of being thrown, and
    /// the count is passed by reference alongside the array.
    /// </summary>
    [PreserveSig]
    int GetDevices([In, Out, MarshalAs(UnmanagedType.LPArray)] nint[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs);
    void RefreshDeviceList();
    void GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceFriendlyName, ref uint pcchDeviceFriendlyName);
    void GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceDescription, ref uint pcchDeviceDescription);
    void GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceManufacturer, ref uint pcchDeviceManufacturer);
    void GetDeviceProperty([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, [MarshalAs(UnmanagedType.LPWStr)] string pszDevicePropertyName, nint pData, ref uint pcbData, ref uint pdwType);
    [PreserveSig]
    int GetPrivateDevices([In, Out, MarshalAs(UnmanagedType.LPArray)] nint[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs);
}

[ComImport]
[Guid("89B2E422-4F1B-4316-BCEF-A44AFEA83EB3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevicePropVariantCollection
{
    void GetCount(ref uint pcElems);
    void GetAt(uint dwIndex, ref PropVariant pValue);
    void Add(ref PropVariant pValue);
    void GetVarType(out ushort pvt);
    void ChangeType(ushort vt);
    void Clear();
    void RemoveAt(uint dwIndex);
}
