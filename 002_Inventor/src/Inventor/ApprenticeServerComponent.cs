/*
 * Declares the COM dispatch interface for an Apprentice server that opens a document by its full
 * name and closes it. TypeIdentifier with the Guid makes it equivalent to other declarations of
 * that interface.
 */
namespace Inventor
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("C343ED82-A129-11D3-B799-0060B0F159EF")]
    [TypeIdentifier]
    public interface ApprenticeServerComponent
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(50341122)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ApprenticeServerDocument Open([In, MarshalAs(UnmanagedType.BStr)] string FullDocumentName);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(50341124)]
        void Close();
    }
}
