/*
 * A COM dispatch interface exposing one read-only Value, marshalled from a VARIANT to object; its
 * Guid and TypeIdentifier identify the interface.
 */
namespace Inventor
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("73F35CC9-ED6E-11D2-B785-0060B0F159EF")]
    [TypeIdentifier]
    public interface Property
    {
        [DispId(50339075)]
        object Value { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(50339075)] [return: MarshalAs(UnmanagedType.Struct)] get; }
    }
}
