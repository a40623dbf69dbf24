/*
 * Declares the Word COM interfaces that the image insertion uses, as type-embedded local copies
 * identified by GUID. Each member is bound to Word by the dispatch ID in its attributes, and
 * strings are marshalled as BSTR.
 */
namespace Microsoft.Office.Interop.Word
{
    using System;
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("EE95AFE3-3026-4172-B078-0E79DAB5CC3D"), TypeIdentifier]
    public interface ContentControl
    {
        [DispId(1)]
        Microsoft.Office.Interop.Word.Range Range { 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
         }

        [DispId(0x1b)]
        string Tag {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1b)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1b)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    [ComImport, Guid("804CD967-F83B-432D-9446-C61A45CFEFF0"), TypeIdentifier, DefaultMember("Item")]
    public interface ContentControls : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard COM enumeration member. The custom marshaler turns the
        /// returned IEnumVARIANT into an IEnumerator, which lets foreach walk
        /// wordDocument.ContentControls.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }
}
