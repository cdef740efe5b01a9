/*
 * Declares the Office COM types the program calls: one core enum and a handful of Excel,
 * PowerPoint and Word interfaces. Each type marked TypeIdentifier takes part in runtime type
 * equivalence, so it matches the Office type with the same identity. Its Guid and ComImport tie it
 * to the COM interface, and only the members listed can be called through it. DispId values are
 * the dispatch numbers used for late-bound calls, and the MarshalAs attributes fix how strings,
 * VARIANTs and interface pointers cross the boundary. Warnings are disabled for the whole file.
 */
#pragma warning disable
namespace Microsoft.Office.Core
{
    using System;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Values are passed to Office unchanged. True is -1, following the COM boolean convention, and
    /// a plain C# bool can't be used in its place.
    /// </summary>
    [TypeIdentifierAttribute("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {
        
        msoTrue = -1,
        
        msoFalse = 0,
        
        msoCTrue = 1,
        
        msoTriStateToggle = -3,
        
        msoTriStateMixed = -2,
    }
}
namespace Microsoft.Office.Interop.Excel
{
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System;
    using System.Collections;
    
    
    /// <summary>
    /// A dispatch-only interface: every member call goes through IDispatch by its DispId, so
    /// changing a DispId calls a different member.
    /// </summary>
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("00020846-0000-0000-C000-000000000046")]
    [DefaultMemberAttribute("_Default")]
    [ComImport()]
    public interface Range : IEnumerable
    {
        /// <summary>
        /// Left and Top arrive as VARIANTs unboxed into object, so their numeric type depends on
        /// what Office returns.
        /// </summary>
        [DispIdAttribute(127)]
        object Left {
            [DispIdAttribute(127)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;}
        
        [DispIdAttribute(126)]
        object Top {
            [DispIdAttribute(126)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;}
    }

    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("0002443A-0000-0000-C000-000000000046")]
    [DefaultMemberAttribute("_Default")]
    [ComImport()]
    public interface Shapes : IEnumerable
    {
        /// <summary>
        /// DispId 0 is the default member. Index travels as a VARIANT, so any boxed value can be
        /// passed.
        /// </summary>
        [DispIdAttribute(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        Shape @_Default([In()] [MarshalAs(UnmanagedType.Struct)] object Index);

        /// <summary>
        /// The filename is passed as a BSTR and the two tri-state arguments as MsoTriState;
        /// position and size are single-precision floats.
        /// </summary>
        [DispIdAttribute(1723)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        Shape AddPicture([In()] [MarshalAs(UnmanagedType.BStr)] string Filename, [In()] Microsoft.Office.Core.MsoTriState LinkToFile, [In()] Microsoft.Office.Core.MsoTriState SaveWithDocument, [In()] float Left, [In()] float Top, [In()] float Width, [In()] float Height);

        /// <summary>
        /// Every argument is an optional VARIANT, so C# callers can leave any of them out.
        /// </summary>
        [DispIdAttribute(1739)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        Shape AddOLEObject([In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object ClassType, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object Filename, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object Link, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object DisplayAsIcon, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object IconFileName, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object IconIndex, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object IconLabel, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object Left, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object Top, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object Width, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object Height);
    }

    /// <summary>
    /// With no InterfaceType attribute, this interface uses the default dual layout.
    /// </summary>
    [TypeIdentifierAttribute()]
    [GuidAttribute("000208DB-0000-0000-C000-000000000046")]
    [DefaultMemberAttribute("_Default")]
    [ComImport()]
    public interface Workbooks : IEnumerable
    {
        /// <summary>
        /// -4 is the standard COM dispatch id for a new enumerator. The custom marshaler wraps the
        /// returned IEnumVARIANT as an IEnumerator, which is what lets foreach walk the workbooks.
        /// </summary>
        [DispIdAttribute(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, Cust" +
            "omMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        IEnumerator GetEnumerator();
    }

    [TypeIdentifierAttribute()]
    [GuidAttribute("000208D5-0000-0000-C000-000000000046")]
    [DefaultMemberAttribute("_Default")]
    [ComImport()]
    public interface _Application
    {
        /// <summary>
        /// ActiveCell returns the Range interface declared above; Workbooks returns the enumerable
        /// collection.
        /// </summary>
        [DispIdAttribute(305)]
        Range ActiveCell {
            [DispIdAttribute(305)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;}
        
        [DispIdAttribute(572)]
        Workbooks Workbooks {
            [DispIdAttribute(572)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;}
        
        /// <summary>
        /// DispId 0 marks _Default as the application's default value, returned as a BSTR string.
        /// </summary>
        [DispIdAttribute(0)]
        string _Default {
            [DispIdAttribute(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;}
    }

    /// <summary>
    /// Adds no members; everything it offers comes from _Application, and it carries no COM
    /// attributes of its own.
    /// </summary>
    public interface Application : _Application
    {
    }

    public interface Worksheet
    {
        /// <summary>
        /// Declared without DispId or ComImport attributes; the returned Shapes is the Excel
        /// interface of that name.
        /// </summary>
        Shapes Shapes {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;}
    }
}
namespace Microsoft.Office.Interop.PowerPoint
{
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using Microsoft.Office.Core;
    using System.Runtime.InteropServices;
    using System;
    using System.Reflection;
    using System.Collections;
    
    
    /// <summary>
    /// Caption, at DispId 0, is the default member.
    /// </summary>
    [TypeIdentifierAttribute()]
    [GuidAttribute("91493457-5A91-11CF-8700-00AA0060263B")]
    [DefaultMemberAttribute("Caption")]
    [ComImport()]
    public interface DocumentWindow
    {
        /// <summary>
        /// View and Presentation return further COM interfaces; View is declared below with a
        /// late-bound Slide property.
        /// </summary>
        [DispIdAttribute(2004)]
        View View {
            [DispIdAttribute(2004)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;}
        
        [DispIdAttribute(2005)]
        Presentation Presentation {
            [DispIdAttribute(2005)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;}
        
        [DispIdAttribute(0)]
        string Caption {
            [DispIdAttribute(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;}
    }

    [TypeIdentifierAttribute()]
    [GuidAttribute("91493455-5A91-11CF-8700-00AA0060263B")]
    [DefaultMemberAttribute("Item")]
    [ComImport()]
    public interface DocumentWindows : Collection
    {
        /// <summary>
        /// Uses the same -4 id and custom marshaler as Workbooks, so document windows can be walked
        /// with foreach.
        /// </summary>
        [DispIdAttribute(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, Cust" +
            "omMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        IEnumerator GetEnumerator();
    }

    [TypeIdentifierAttribute()]
    [GuidAttribute("91493475-5A91-11CF-8700-00AA0060263B")]
    [ComImport()]
    public interface Shapes : IEnumerable
    {
        /// <summary>
        /// Count and the indexer carry no DispId. IndexerName makes C# indexing call the member
        /// named Item, with the index sent as a VARIANT.
        /// </summary>
        int Count {
            get;}

        [IndexerName("Item")]
        Shape this[[In()] [MarshalAs(UnmanagedType.Struct)] object Index] {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;}

        /// <summary>
        /// Width and Height default to -1, so callers may omit them and Office receives -1.
        /// </summary>
        [DispIdAttribute(15)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        Shape AddPicture([In()] [MarshalAs(UnmanagedType.BStr)] string FileName, [In()] MsoTriState LinkToFile, [In()] MsoTriState SaveWithDocument, [In()] float Left, [In()] float Top, [In()] float Width = -1, [In()] float Height = -1);

        /// <summary>
        /// Every argument has a C# default: zero position, -1 size, empty strings, zero icon index
        /// and msoFalse for the tri-states, so a call can name only the arguments it needs.
        /// </summary>
        [DispIdAttribute(2008)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        Shape AddOLEObject([In()] float Left = 0, [In()] float Top = 0, [In()] float Width = -1, [In()] float Height = -1, [In()] [MarshalAs(UnmanagedType.BStr)] string ClassName = "", [In()] [MarshalAs(UnmanagedType.BStr)] string FileName = "", [In()] MsoTriState DisplayAsIcon = Microsoft.Office.Core.MsoTriState.msoFalse, [In()] [MarshalAs(UnmanagedType.BStr)] string IconFileName = "", [In()] int IconIndex = 0, [In()] [MarshalAs(UnmanagedType.BStr)] string IconLabel = "", [In()] MsoTriState Link = Microsoft.Office.Core.MsoTriState.msoFalse);

        /// <summary>
        /// LinkToFile defaults to msoFalse and SaveWithDocument to msoTrue. Position and size
        /// default as they do for AddOLEObject.
        /// </summary>
        [DispIdAttribute(2015)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        Shape AddMediaObject2([In()] [MarshalAs(UnmanagedType.BStr)] string FileName, [In()] MsoTriState LinkToFile = Microsoft.Office.Core.MsoTriState.msoFalse, [In()] MsoTriState SaveWithDocument = Microsoft.Office.Core.MsoTriState.msoTrue, [In()] float Left = 0, [In()] float Top = 0, [In()] float Width = -1, [In()] float Height = -1);
    }

    [TypeIdentifierAttribute()]
    [GuidAttribute("91493458-5A91-11CF-8700-00AA0060263B")]
    [ComImport()]
    public interface View
    {
        /// <summary>
        /// Typed dynamic, with IDispatch marshalling on both get and set, so members of the
        /// returned slide are resolved at run time rather than through an interface.
        /// </summary>
        [DispIdAttribute(2006)]
        dynamic Slide {
            [DispIdAttribute(2006)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            [DispIdAttribute(2006)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.IDispatch)]
            set;}
    }

    [TypeIdentifierAttribute()]
    [GuidAttribute("91493442-5A91-11CF-8700-00AA0060263B")]
    [DefaultMemberAttribute("Name")]
    [ComImport()]
    public interface _Application
    {
        /// <summary>
        /// Windows returns the DocumentWindows collection; Name, at DispId 0, is the default
        /// member.
        /// </summary>
        [DispIdAttribute(2002)]
        DocumentWindows Windows {
            [DispIdAttribute(2002)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;
        }

        [DispIdAttribute(0)]
        string Name {
            [DispIdAttribute(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;
        }
    }

    /// <summary>
    /// Like its Excel namesake, adds nothing to _Application.
    /// </summary>
    public interface Application : _Application
    {
    }

    public interface Slide
    {
        /// <summary>
        /// Returns the PowerPoint Shapes interface declared above.
        /// </summary>
        Shapes Shapes {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;}
    }
}
namespace Microsoft.Office.Interop.Word
{
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using Microsoft.Office.Core;
    using System.Runtime.InteropServices;
    using System;
    using System.Reflection;
    using System.Collections;

    [TypeIdentifierAttribute()]
    [GuidAttribute("0002096C-0000-0000-C000-000000000046")]
    [DefaultMemberAttribute("Item")]
    [ComImport()]
    public interface Documents : IEnumerable
    {
        /// <summary>
        /// Same enumerator pattern as Workbooks: DispId -4 with the custom marshaler makes the
        /// documents usable with foreach.
        /// </summary>
        [DispIdAttribute(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, Cust" +
            "omMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        IEnumerator GetEnumerator();
    }

    [TypeIdentifierAttribute()]
    [GuidAttribute("000209A8-0000-0000-C000-000000000046")]
    [ComImport()]
    public interface InlineShape
    {
        /// <summary>
        /// Returns the shape's OLEFormat as an interface pointer. Delete, at DispId 102, takes no
        /// arguments and returns nothing.
        /// </summary>
        [DispIdAttribute(5)]
        OLEFormat OLEFormat {
            [DispIdAttribute(5)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            get;
        }

        [DispIdAttribute(102)]
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        void Delete();
    }
}
