/*
 * A dispatch collection that C# can enumerate, because DispId -4 is COM's standard member for an
 * enumerator, which the runtime exposes as IEnumerator.
 */
namespace Inventor
{
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("9E0BA9CB-E916-11D2-B785-0060B0F159EF")]
    [TypeIdentifier]
    public interface ReferencedFileDescriptors : IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(-4)]
        new IEnumerator GetEnumerator();
    }
}
