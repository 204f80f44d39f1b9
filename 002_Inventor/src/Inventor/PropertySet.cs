/*
 * A COM dispatch interface whose default indexer, DispId 0, takes its index as a VARIANT and
 * returns a Property; the stubs look it up by name.
 */
namespace Inventor
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("73F35CC7-ED6E-11D2-B785-0060B0F159EF")]
    [TypeIdentifier]
    public interface PropertySet
    {
        [DispId(0)]
        Property this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
