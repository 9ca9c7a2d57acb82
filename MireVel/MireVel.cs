/*
 * Declares the managed COM interop surface for a native smart card reader component and a native
 * dialog controller. Each component has a dispatch interface, a coclass interface and a creatable
 * class whose extern members have no managed body: the runtime forwards every call to the native
 * object and turns a failing HRESULT into an exception. Callers write new
 * AlsavikSmartCardReaderCom(), and the CoClass attribute maps that to
 * AlsavikSmartCardReaderComClass and its CLSID. These types hold no reader or card state apart
 * from the sink's cookie, so any selection or connection lives in the native object. The events
 * interface declares no members, so nothing can be subscribed to.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MireVel
{
    /// <summary>
    /// Implements the empty events interface so an instance can be handed to a connection point as
    /// the sink object. It has no handler methods, so an advised sink receives nothing it can
    /// dispatch.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _IAlsavikSmartCardReaderComEvents_SinkHelper : _IAlsavikSmartCardReaderComEvents
    {
        /// <summary>
        /// Stores the connection-point cookie returned when the sink is advised. Zero means the
        /// sink is not connected, and the same cookie is needed to unadvise.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// Internal, so only code in this assembly can create a sink.
        /// </summary>
        internal _IAlsavikSmartCardReaderComEvents_SinkHelper()
        {
            // A new sink starts at zero, so it reads as not advised until a connection-point call
            // assigns a real cookie.
            this.m_dwCookie = 0;
        }
    }

    /// <summary>
    /// Dispatch ids must stay identical to the component's type library. A mismatch calls the wrong
    /// native member.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    [Guid("354F4B5E-CB5C-4144-8624-7773287C53C6")]
    public interface IAlsavikSmartCardReaderATLDLGController
    {
        /// <summary>
        /// Takes and returns nothing. A native failure reaches the caller only as a COMException.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void InvokeDialog();
    }

    /// <summary>
    /// With no InterfaceType attribute the runtime treats this interface as dual, so early-bound
    /// calls go through vtable slots in declaration order while late-bound callers use the dispatch
    /// ids. Reordering or inserting members shifts those slots.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    [Guid("06598046-EBCA-424A-9F6A-4C01DBE17C8A")]
    public interface IAlsavikSmartCardReaderCom
    {
        /// <summary>
        /// Read-only. The returned BSTR is copied into a managed string and released by the
        /// marshaller.
        /// </summary>
        [DispId(1)]
        string VersionDetails
        {
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Returns every reader in one string. Splitting it into names is left to the caller and to
        /// whatever format the native side uses.
        /// </summary>
        [DispId(2)]
        string AllReaders
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Write-only, so managed code cannot read back which reader is selected. Being a short, it
        /// accepts values from -32768 to 32767.
        /// </summary>
        [DispId(3)]
        short SelectReader
        {
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            set;
        }

        /// <summary>
        /// Read-only string. The value comes straight from the native getter with no managed
        /// caching.
        /// </summary>
        [DispId(4)]
        string ReaderSerialNumber
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Returns no value. Success or failure shows only as the absence or presence of an
        /// exception.
        /// </summary>
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CardActivate();

        /// <summary>
        /// Also returns nothing. The separate call under dispatch id 7 targets the reader rather
        /// than the card.
        /// </summary>
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DisconnectFromCard();

        [DispId(7)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DisconnectFromCardReader();

        /// <summary>
        /// The contract is chosen by a short index. The native side decides which values are valid.
        /// </summary>
        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetContractDetails([In] short ContractNumber);

        /// <summary>
        /// A plain int needs no MarshalAs because it crosses the boundary unchanged.
        /// </summary>
        [DispId(9)]
        int ReadSmartCardNumber
        {
            [DispId(9)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(10)]
        string CardAndHolderData
        {
            [DispId(10)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(11)]
        string CardContractsData
        {
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(12)]
        string CardTransactions
        {
            [DispId(12)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Like GetContractDetails, it takes a short index and returns a BSTR marshalled to string.
        /// </summary>
        [DispId(13)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCardTransactionDetails([In] short TransactionNumber);

        /// <summary>
        /// Read-only string under dispatch id 14, marshalled like the other BSTR getters.
        /// </summary>
        [DispId(14)]
        string SmartCardCountersValues
        {
            [DispId(14)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Runs under dispatch id 15. Returns a string reply from the component, and no status code
        /// is marshalled back here. CardDataLength is passed separately from the BSTR, so it should
        /// agree with CardData.Length.
        /// </summary>
        [DispId(15)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string WriteData([In] uint CardDataLength, [In, MarshalAs(UnmanagedType.BStr)] string CardData);

        [DispId(16)]
        string CardSpecialTransactions
        {
            [DispId(16)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(17)]
        string LastStatus
        {
            [DispId(17)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// SpecialName marks this as the getter of a property under dispatch id 18. The card number
        /// is the return value. statusCode is a short here but an int in dispatch id 19, so callers
        /// need differently typed variables for the two calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [SpecialName]
        [DispId(18)]
        int get_ReadSmartCardNumberNew(out short statusCode, [MarshalAs(UnmanagedType.BStr)] out string statusDescription);

        /// <summary>
        /// Property accessor for dispatch id 19, which is why it carries SpecialName. The serial
        /// number is the return value, and the out parameters carry the status code and message.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [SpecialName]
        [DispId(19)]
        string get_ReadSerialNumberNew(out int statusCode, [MarshalAs(UnmanagedType.BStr)] out string statusDescription);
    }

    /// <summary>
    /// IDispatch-only and without members, so no event method can be called on a sink through it.
    /// </summary>
    [ComImport]
    [Guid("67652A2B-278A-4B84-9F61-65F899A1004F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface _IAlsavikSmartCardReaderComEvents
    {
    }

    /// <summary>
    /// Hidden from COM and linked to an event provider by ComEventInterface. With no events
    /// declared, the event interface adds nothing to subscribe to.
    /// </summary>
    [ComEventInterface(typeof(_IAlsavikSmartCardReaderComEvents), typeof(_IAlsavikSmartCardReaderComEvents_EventProvider))]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComVisible(false)]
    public interface _IAlsavikSmartCardReaderComEvents_Event
    {
    }

    /// <summary>
    /// Shares its GUID with IAlsavikSmartCardReaderATLDLGController. The CoClass attribute makes
    /// new on this interface create AlsavikSmartCardReaderATLDLGControllerClass.
    /// </summary>
    [ComImport]
    [Guid("354F4B5E-CB5C-4144-8624-7773287C53C6")]
    [CoClass(typeof(AlsavikSmartCardReaderATLDLGControllerClass))]
    public interface AlsavikSmartCardReaderATLDLGController : IAlsavikSmartCardReaderATLDLGController
    {
    }

    /// <summary>
    /// Combines the dispatch interface with the event interface, so an instance created through new
    /// exposes both. CoClass supplies the concrete class and CLSID.
    /// </summary>
    [ComImport]
    [Guid("06598046-EBCA-424A-9F6A-4C01DBE17C8A")]
    [CoClass(typeof(AlsavikSmartCardReaderComClass))]
    public interface AlsavikSmartCardReaderCom : IAlsavikSmartCardReaderCom, _IAlsavikSmartCardReaderComEvents_Event
    {
    }

    /// <summary>
    /// The CLSID in the Guid attribute creates the native dialog controller. The component must be
    /// registered for the CLSID, or construction fails with a COMException.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("4733FFF6-7399-4F0D-B0EF-F7E2B902AFFA")]
    [ClassInterface(ClassInterfaceType.None)]
    public class AlsavikSmartCardReaderATLDLGControllerClass : IAlsavikSmartCardReaderATLDLGController, AlsavikSmartCardReaderATLDLGController
    {
        /// <summary>
        /// Virtual extern with no body. The runtime dispatches the call to the native dialog
        /// controller.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InvokeDialog();
    }

    /// <summary>
    /// The events interface named in ComSourceInterfaces has its name ended by a double null, which
    /// is the attribute's list format.
    /// </summary>
    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces("MireVel._IAlsavikSmartCardReaderComEvents\0\0")]
    [Guid("435356F9-F33F-403D-B475-1E4AB512FF95")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class AlsavikSmartCardReaderComClass : IAlsavikSmartCardReaderCom, _IAlsavikSmartCardReaderComEvents_Event, AlsavikSmartCardReaderCom
    {
        /// <summary>
        /// Each class member repeats the interface member's dispatch id and marshalling, so calls
        /// through the class and through the interface reach the same native member.
        /// </summary>
        [DispId(1)]
        public virtual extern string VersionDetails
        {
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(2)]
        public virtual extern string AllReaders
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Setter-only like the interface, so there is no getter here either.
        /// </summary>
        [DispId(3)]
        public virtual extern short SelectReader
        {
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            set;
        }

        [DispId(4)]
        public virtual extern string ReaderSerialNumber
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Same contract as the interface: no return value, with failures reported as exceptions.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        public virtual extern void CardActivate();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        public virtual extern void DisconnectFromCard();

        [DispId(7)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void DisconnectFromCardReader();

        [DispId(8)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern string GetContractDetails([In] short ContractNumber);

        /// <summary>
        /// The int getter has no return marshalling attribute, matching the interface declaration.
        /// </summary>
        [DispId(9)]
        public virtual extern int ReadSmartCardNumber
        {
            [DispId(9)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(10)]
        public virtual extern string CardAndHolderData
        {
            [DispId(10)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(11)]
        public virtual extern string CardContractsData
        {
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(12)]
        public virtual extern string CardTransactions
        {
            [DispId(12)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(13)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern string GetCardTransactionDetails([In] short TransactionNumber);

        [DispId(14)]
        public virtual extern string SmartCardCountersValues
        {
            [DispId(14)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Same signature as the interface method. The length argument is passed as given and is
        /// not computed from CardData here.
        /// </summary>
        [DispId(15)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern string WriteData([In] uint CardDataLength, [In, MarshalAs(UnmanagedType.BStr)] string CardData);

        [DispId(16)]
        public virtual extern string CardSpecialTransactions
        {
            [DispId(16)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(17)]
        public virtual extern string LastStatus
        {
            [DispId(17)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// The short statusCode must match the interface signature exactly, or the class and
        /// interface would declare different native calls for dispatch id 18.
        /// </summary>
        [DispId(18)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [SpecialName]
        public virtual extern int get_ReadSmartCardNumberNew(out short statusCode, [MarshalAs(UnmanagedType.BStr)] out string statusDescription);

        /// <summary>
        /// The attributes and dispatch id must match the interface declaration. Interop
        /// binds by the dispatch id 19, not by member order.
        /// </summary>
        [DispId(19)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [SpecialName]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string get_ReadSerialNumberNew(out int statusCode, [MarshalAs(UnmanagedType.BStr)] out string statusDescription);
    }
}
