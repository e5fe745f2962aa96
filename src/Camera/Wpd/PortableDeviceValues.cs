using System.Runtime.InteropServices;

namespace NorlaZa.Borne.Camera.Wpd;

/// <summary>
/// Clé de propriété WPD (PROPERTYKEY) : identifiant de format et numéro de propriété.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct PropertyKey(Guid FormatId, uint Pid);

/// <summary>
/// PROPVARIANT natif : type, trois mots réservés, puis l'union des valeurs (deux pointeurs de large).
/// Les paramètres MTP y passent en VT_UI4.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct PropVariant
{
    public const ushort VtUI4 = 19;

    [FieldOffset(0)] public ushort vt;
    [FieldOffset(2)] public ushort wReserved1;
    [FieldOffset(4)] public ushort wReserved2;
    [FieldOffset(6)] public ushort wReserved3;
    [FieldOffset(8)] public uint ulVal;
    [FieldOffset(8)] private Union _union;

    [StructLayout(LayoutKind.Sequential)]
    private struct Union { private nint _a, _b; }
}

/// <summary>
/// Same rule as the other WPD interfaces: member order is the native vtable order.
/// </summary>
[ComImport]
[Guid("6848F6F2-3155-4F86-B6F5-263EEEAB3143")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceValues
{
    void GetCount(ref uint pcelt);
    void GetAt(uint index, ref PropertyKey pKey, ref PropVariant pValue);
    void SetValue(ref PropertyKey key, ref PropVariant pValue);
    void GetValue(ref PropertyKey key, out PropVariant pValue);
    void SetStringValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] string Value);
    void GetStringValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] out string pValue);
    void SetUnsignedIntegerValue(ref PropertyKey key, uint Value);
    void GetUnsignedIntegerValue(ref PropertyKey key, out uint pValue);
    void SetSignedIntegerValue(ref PropertyKey key, int Value);
    void GetSignedIntegerValue(ref PropertyKey key, out int pValue);
    void SetUnsignedLargeIntegerValue(ref PropertyKey key, ulong Value);
    void GetUnsignedLargeIntegerValue(ref PropertyKey key, out ulong pValue);
    void SetSignedLargeIntegerValue(ref PropertyKey key, long Value);
    void GetSignedLargeIntegerValue(ref PropertyKey key, out long pValue);
    void SetFloatValue(ref PropertyKey key, float Value);
    void GetFloatValue(ref PropertyKey key, out float pValue);
    void SetErrorValue(ref PropertyKey key, int Value);
    void GetErrorValue(ref PropertyKey key, out int pValue);
    void SetKeyValue(ref PropertyKey key, ref PropertyKey Value);
    void GetKeyValue(ref PropertyKey key, out PropertyKey pValue);
    void SetBoolValue(ref PropertyKey key, int Value);
    void GetBoolValue(ref PropertyKey key, out int pValue);
    void SetIUnknownValue(ref PropertyKey key, [MarshalAs(UnmanagedType.IUnknown)] object pValue);
    void GetIUnknownValue(ref PropertyKey key, [MarshalAs(UnmanagedType.IUnknown)] out object ppValue);
    void SetGuidValue(ref PropertyKey key, ref Guid Value);
    void GetGuidValue(ref PropertyKey key, out Guid pValue);
    void SetBufferValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pValue, uint cbValue);
    /// <summary>
    /// The buffer is allocated by the callee with CoTaskMemAlloc; the caller frees it.
    /// </summary>
    void GetBufferValue(ref PropertyKey key, out nint ppValue, out uint pcbValue);
    void SetIPortableDeviceValuesValue(ref PropertyKey key, IPortableDeviceValues pValue);
    void GetIPortableDeviceValuesValue(ref PropertyKey key, out IPortableDeviceValues ppValue);
    void SetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, IPortableDevicePropVariantCollection pValue);
    void GetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, out IPortableDevicePropVariantCollection ppValue);
    void SetIPortableDeviceKeyCollectionValue(ref PropertyKey key, nint pValue);
    void GetIPortableDeviceKeyCollectionValue(ref PropertyKey key, out nint ppValue);
    void SetIPortableDeviceValuesCollectionValue(ref PropertyKey key, nint pValue);
    void GetIPortableDeviceValuesCollectionValue(ref PropertyKey key, out nint ppValue);
    void RemoveValue(ref PropertyKey key);
    void CopyValuesFromPropertyStore(nint pStore);
    void CopyValuesToPropertyStore(nint pStore);
    void Clear();
}
