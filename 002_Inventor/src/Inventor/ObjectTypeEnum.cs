/*
 * An enum with no named values, matched to its interop type by TypeIdentifier.
 */
namespace Inventor
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.ObjectTypeEnum")]
    public enum ObjectTypeEnum
    {
    }
}
