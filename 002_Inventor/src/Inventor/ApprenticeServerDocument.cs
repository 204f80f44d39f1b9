/*
 * Declares the Inventor document interface as a late-bound IDispatch COM view, so each property
 * read is dispatched by its DispId, and those IDs, not the member names, decide which server
 * property answers.
 */
namespace Inventor
{
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [DefaultMember("Type")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("C343ED83-A129-11D3-B799-0060B0F159EF")]
    [TypeIdentifier]
    public interface ApprenticeServerDocument
    {
        /// <summary>
        /// DispId 0 makes Type the default member, which matches the DefaultMember attribute on the
        /// interface.
        /// </summary>
        [DispId(0)]
        ObjectTypeEnum Type
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0)]
            get;
        }

        [DispId(50340757)]
        PropertySets PropertySets { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(50340757)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(50340746)]
        ReferencedFileDescriptors ReferencedFileDescriptors { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(50340746)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
