using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PelreNix.Common.Hardware;

/// <summary>
/// Lists display adapters through DXGI.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HardwareProbe
{
    private const uint SoftwareAdapterFlag = 2;
    private const uint MicrosoftVendorId = 0x1414;
    // Integrated GPUs report a small carve-out as dedicated memory (Intel 128 MB, AMD APUs usually
    // 512 MB); a discrete card has its own gigabytes.
    private const ulong MinDiscreteMemory = 1UL << 30;

    /// <summary>
    /// The descriptions of the discrete adapters: not software (WARP, Basic Render Driver) and
    /// with at least 1 GiB of dedicated video memory.
    /// </summary>
    public static IReadOnlyList<string> GetGpus()
    {
        var gpus = new List<string>();
        var iid = typeof(IDXGIFactory1).GUID;
        Marshal.ThrowExceptionForHR(CreateDXGIFactory1(ref iid, out var factory));
        try
        {
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter) >= 0; i++)
            {
                try
                {
                    if (adapter.GetDesc1(out var desc) >= 0 && (desc.Flags & SoftwareAdapterFlag) == 0
                        && desc.VendorId != MicrosoftVendorId && desc.DedicatedVideoMemory >= MinDiscreteMemory)
                        gpus.Add(desc.Description);
                }
                finally { Marshal.ReleaseComObject(adapter); }
            }
        }
        finally { Marshal.ReleaseComObject(factory); }
        return gpus;
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1 factory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DxgiAdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint AdapterLuidLow;
        public int AdapterLuidHigh;
        public uint Flags;
    }

    // Only the called methods are typed; the others hold their vtable slots in declaration order.
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumAdapters(); void MakeWindowAssociation(); void GetWindowAssociation();
        void CreateSwapChain(); void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumOutputs(); void GetDesc(); void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out DxgiAdapterDesc1 desc);
    }
}
