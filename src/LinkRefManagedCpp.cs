/*
 * Wraps a native link collector so managed code can run it over a page's HTML and read back what
 * it found. Each LinkRefManagedCpp adds itself to a static list and hands its list index to
 * Module1.NewLinkRefCpp as user data. Module1.ItemAddedCallback and ProgressCallback take that
 * index back as nUserData. LinkRefManagedCpp's static methods use it to find the instance and
 * raise its AddItemEvent or ProgressStepEvent. GetLinkInfo, GetLinkInfoEx and GetLinkString copy
 * native LinkInfo records into ManagedLinkInfo objects or strings.
 */
using System;
using System.Reflection;

internal partial class Module1 {
    unsafe public static void delete(void* context0, void* context1)
    {
    }

    /// <summary>
    /// Forwards to LinkRefManagedCpp.ItemAddedCallbackMethod; nUserData must be an index that a
    /// LinkRefManagedCpp constructor passed to NewLinkRefCpp.
    /// </summary>
    public static void ItemAddedCallback(int nItem, int nUserData)
    {
        LinkRefIEHelper.LinkRefManagedCpp.ItemAddedCallbackMethod(nItem, nUserData);
    }

    /// <summary>
    /// Same routing as ItemAddedCallback, carrying the progress position and its maximum unchanged.
    /// </summary>
    public static void ProgressCallback(int nCurrent, int nMax, int nUserData)
    {
        LinkRefIEHelper.LinkRefManagedCpp.ProgressCallbackMethod(nCurrent, nMax, nUserData);
    }
}

namespace LinkRefIEHelper {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using PermissionSetAttribute = System.Security.Permissions.PermissionSetAttribute;
    using SecurityAction = System.Security.Permissions.SecurityAction;

    #region "ManagedLinkInfo"

    /// <summary>
    /// Holds copies of one native LinkInfo record's fields: the kind, the document index and two
    /// positions. Fields are set only through init, which the constructors and derived classes can
    /// call, and no public setter exists.
    /// </summary>
    public class ManagedLinkInfo
    {
        private LinkKind m_linkKind;
        private int m_nMainIndex;
        private int m_nSubIndex;
        private int m_nDocIndex;

        /// <summary>
        /// SubIndex defaults to 0 here, so a record built this way looks the same as one whose
        /// sub-index really is 0.
        /// </summary>
        public ManagedLinkInfo(LinkKind kind, int nDoc, int nMainIndex)
        {
            init(kind, nDoc, nMainIndex, 0);
        }

        public ManagedLinkInfo(LinkKind kind, int nDoc,
                               int nMainIndex, int nSubIndex)
        {
            init(kind, nDoc, nMainIndex, nSubIndex);
        }

        protected void init(LinkKind kind, int nDoc,
                            int nMainIndex, int nSubIndex)
        {
            m_linkKind = kind;
            m_nDocIndex = nDoc;
            m_nMainIndex = nMainIndex;
            m_nSubIndex = nSubIndex;
        }

        public LinkKind LinkKind
        {
            get { return m_linkKind; }
        }

        public int DocIndex
        {
            get { return m_nDocIndex; }
        }

        public int MainIndex
        {
            get { return m_nMainIndex; }
        }

        public int SubIndex
        {
            get { return m_nSubIndex; }
        }
        
    }

    #endregion "ManagedLinkInfo"

    #region "LinkKind"
    
    /// <summary>
    /// Values run 0 to 10 in declared order and are cast straight from the native m_nKind field, so
    /// this order must match the native numbering. A number outside that range still casts without
    /// error and gives an unnamed LinkKind value.
    /// </summary>
    public enum LinkKind
    {
        Link = 0,
	    Ref,
	    Applet,
	    Form,	
	    Button,	
	    TextBox,	
	    CheckBox,	
	    RadioButton,	
	    Image,	
	    ComboBox,	
	    Embed,	
    }
    
    #endregion "LinkKind"

    #region "class LinkRefManagedCpp"

    public partial class LinkRefManagedCpp                                        
    {

    #region "Members" 

        /// <summary>
        /// Native collector created in the constructor and passed to every Module1 call in this
        /// class.
        /// </summary>
        private unsafe LinkRefCpp* m_pLinkRefCpp;

    #endregion "Members"

    #region "Properties" 

        /// <summary>
        /// Returns null when the native lookup finds no record for nItem. Otherwise it copies the
        /// four fields into a new ManagedLinkInfo, so the result holds no pointer into native
        /// memory.
        /// </summary>
        public unsafe ManagedLinkInfo GetLinkInfo(int nItem)
        {
        LinkInfo* pLinkInfo;
        ManagedLinkInfo pInfo = null;

            pLinkInfo = Module1.GetLinkInfo(m_pLinkRefCpp, nItem);
            
            if (pLinkInfo != null)
            {
                pInfo = new ManagedLinkInfo((LinkKind)pLinkInfo->m_nKind, pLinkInfo->m_nDocIndex,
                                            pLinkInfo->m_nMainIndex, pLinkInfo->m_nSubIndex);
            }

            return pInfo;
        }

        /// <summary>
        /// Same as GetLinkInfo except the record comes from Module1.GetLinkInfoEx.
        /// </summary>
        public unsafe ManagedLinkInfo GetLinkInfoEx(int nItem)
        {
        LinkInfo* pLinkInfo;
        ManagedLinkInfo pInfo = null;

            pLinkInfo = Module1.GetLinkInfoEx(m_pLinkRefCpp, nItem);
            
            if (pLinkInfo != null)
            {
                pInfo = new ManagedLinkInfo((LinkKind)pLinkInfo->m_nKind, pLinkInfo->m_nDocIndex,
                                            pLinkInfo->m_nMainIndex, pLinkInfo->m_nSubIndex);
            }

            return pInfo;
        }

        /// <summary>
        /// Reads the text of the record GetLinkInfo would return for nIndex, or returns null when
        /// there is none. The text sits either in the record's inline buffer or in a separate
        /// allocation, and the capacity field decides which one.
        /// </summary>
        public unsafe string GetLinkString(int nIndex)
        {
        LinkInfo* pLinkInfo;
        string retString = null;

            pLinkInfo = Module1.GetLinkInfo(m_pLinkRefCpp, nIndex);
            
            if (pLinkInfo != null)
            {
                char* pc;
                // A capacity below 8 means the text fits in m_achText. The uint cast sends a
                // negative capacity to the allocated-buffer branch, since -1 becomes 4294967295.
                // new string(char*) reads up to the first zero char, so whichever buffer is chosen
                // must be zero-terminated.
                if (8 > (uint)pLinkInfo->m_nCapacity)
                { //short string, stored inline
                    pc = pLinkInfo->m_achText;
                }
                else
                { //allocated buffer
                    pc = pLinkInfo->m_pchText;
                }

                retString = new string(pc);
            }

            return retString;
        }
        
    #endregion "Properties"

    #region "AddItemEvent"
    /// <summary>
    /// Same parameter list as Module1.ProgressCallback and ProgressCallbackMethod.
    /// </summary>
    private delegate 
    void ProgressStepCallback(int nCurrent, int nMax, int nUserData); 
        

        private AddItemEventHandler m_addItemEventHandler;

        public event AddItemEventHandler AddItemEvent
        {
            // Synchronized locks on this instance, so add, remove and raise_AddItemEvent on the
            // same object never interleave.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_addItemEventHandler = (LinkRefManagedCpp.AddItemEventHandler)Delegate.Combine(m_addItemEventHandler, value);
            }
        
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_addItemEventHandler = (LinkRefManagedCpp.AddItemEventHandler)Delegate.Remove(m_addItemEventHandler, value);
            }
        }

        /// <summary>
	    /// Raises the AddItemEvent
	    /// </summary>
	    [MethodImpl(MethodImplOptions.Synchronized)]
        protected void raise_AddItemEvent(object sender, LinkRefManagedCpp.AddItemEventArgs args)
        {
            // Handlers run inside the instance lock, so another thread's add or remove on this
            // object waits until they return.
            if (m_addItemEventHandler != null) {
                m_addItemEventHandler.Invoke(sender, args);
            }
        }
    #endregion "AddItemEvent"

    #region "ProgressStepEvent"

        private ProgressStepEventHandler m_progressStepEventHandler;

        public event ProgressStepEventHandler ProgressStepEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_progressStepEventHandler = (LinkRefManagedCpp.ProgressStepEventHandler)Delegate.Combine(m_progressStepEventHandler, value);
            }
        
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_progressStepEventHandler = (LinkRefManagedCpp.ProgressStepEventHandler)Delegate.Remove(m_progressStepEventHandler, value);
            }
        }

        /// <summary>
	    /// Raises the ProgressStepEvent
	    /// </summary>
	    [MethodImpl(MethodImplOptions.Synchronized)]
        protected void raise_ProgressStepEvent(object sender, LinkRefManagedCpp.ProgressStepEventArgs args)
        {
            // As with AddItemEvent, handlers run inside the instance lock.
            if (m_progressStepEventHandler != null) {
                m_progressStepEventHandler.Invoke(sender, args);
            }
        }
    #endregion "ProgressStepEvent"
    
    #region "private methods" 

        /// <summary>
        /// Event for Adding Items
        /// </summary>
        /// <param name="nItem"></param>
        private void OnItemAdded(int nItem)
        {
            // sender is this collector; the args carry the item index exactly as the callback
            // received it.
            this.raise_AddItemEvent(this, new LinkRefManagedCpp.AddItemEventArgs(nItem));
        }

        /// <summary>
        /// Event for step progress
        /// </summary>
        /// <param name="nCurrent"></param>
        /// <param name="nMax"></param>
        private void OnProgressStep(int nCurrent, int nMax)
        {
            // nCurrent and nMax pass through unchanged, so their meaning and range are whatever
            // the caller supplies.
            this.raise_ProgressStepEvent(this, new LinkRefManagedCpp.ProgressStepEventArgs(nCurrent, nMax));
        }

        /// <summary>
        /// Converts a Delegate to a native function pointer.
        /// Creates a thunk on the fly to use between managed and unmanaged code
        /// </summary>
        /// <param name="pDelegate">any Delegate, could be static or non-static</param>
        /// <returns>a pointer to the unmanaged thunk</returns>
        private IntPtr GetNativeCallbackPtr(Delegate pDelegate)
        {
        System.Reflection.Emit.SignatureHelper signature = null;
        ParameterInfo[]		parameters	= null;
        ParameterInfo		parameter	= null;
        Byte[]				aSignature		= null;
        int					numArgs		= 0;
        IntPtr retVal = IntPtr.Zero;	

            // Builds a stdcall signature blob from the delegate's method, made of its return type
            // followed by each parameter type in order.
            signature = System.Reflection.Emit.SignatureHelper.GetMethodSigHelper(null,
                System.Runtime.InteropServices.CallingConvention.StdCall,
                                                        pDelegate.Method.ReturnType);
            parameters = pDelegate.Method.GetParameters();
            numArgs = parameters.Length;

            for (int i = 0; i < numArgs; i++)
            {
                parameter = parameters[i];
                signature.AddArgument(parameter.ParameterType);			
            }
            aSignature = signature.GetSignature();
            // From here on numArgs holds the blob's byte length, not the parameter count.
            numArgs	= aSignature.Length;
            
            // The thunk call takes the signature from unmanaged memory, so the blob is copied byte
            // by byte into a CoTaskMem block of exactly its length.
            IntPtr ptr = Marshal.AllocCoTaskMem(numArgs);

            for (int i = 0; i < numArgs; i++) 
            {
                Marshal.WriteByte(ptr, i, aSignature[i]);
            }

            // get a thunk from the runtime

            retVal = Marshal.GetUnmanagedThunkForManagedMethodPtr
                                (pDelegate.Method.MethodHandle.GetFunctionPointer(),
                                 ptr, numArgs);

            // The returned address is an unmanaged entry point that forwards to the delegate's
            // method.
            return retVal;
            
        }
    #endregion "private methods"

    #region "public methods" 
        
        /// <summary>
        /// Finds the instance registered at position nUserData. An index no constructor assigned
        /// makes the ArrayList indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public static void ItemAddedCallbackMethod(int nItem, int nUserData) 
        {
        LinkRefManagedCpp ctrl = null;

            ctrl = m_pArrayCallbackObjects[nUserData] as LinkRefManagedCpp;
            ctrl.OnItemAdded(nItem);
        }

        public static void ProgressCallbackMethod(int nCurrent, int nMax, int nUserData)
        {
        LinkRefManagedCpp ctrl = null;

            // Same lookup as ItemAddedCallbackMethod, then raises ProgressStepEvent on the found
            // instance.
            ctrl = m_pArrayCallbackObjects[nUserData] as LinkRefManagedCpp;
            ctrl.OnProgressStep(nCurrent, nMax);
        }

        /// <summary>
        /// Collects the items of a page and its frames, raising AddItemEvent
        /// for each item added and ProgressStepEvent for each tag read
        /// </summary>
        /// <param name="astrDocuments">the HTML of the page, then of its frames</param>
        /// <returns>the number of items</returns>
        public unsafe int CollectLinks(string[] astrDocuments)
        {
            // Passes the string array unchanged to the native collector held in m_pLinkRefCpp and
            // returns its count.
            return Module1.CollectLinks(m_pLinkRefCpp, astrDocuments);
        }
    #endregion "public methods"
        
    

    #region "Construct / Destruct" 

        public partial class AddItemEventArgs : System.EventArgs
        {
        private int m_nItemIndex;

            public AddItemEventArgs(int nItem)
            {
                m_nItemIndex = nItem;
            }

            /// <summary>
            /// Every handler in the invocation list gets the same args object, so a value one
            /// handler writes here is what later handlers read.
            /// </summary>
            public int ItemIndex
            {
                get
			    {
			        return m_nItemIndex;
			    }
			    set
			    {
			        m_nItemIndex = value;
			    }
            }                
        }

        public delegate 
        void AddItemEventHandler(object sender, LinkRefManagedCpp.AddItemEventArgs args);

        public partial class ProgressStepEventArgs : System.EventArgs
        {
        /// <summary>
        /// Both values are writable after construction and are shared by all handlers of one raise,
        /// as with AddItemEventArgs.
        /// </summary>
        private int m_nValue;
        private int m_nValueMax;

            public ProgressStepEventArgs(int nCurrent, int nMax)
            {
                m_nValue = nCurrent;
                m_nValueMax = nMax;
            }

            public int Value
            {
                get
			    {
			        return m_nValue;
			    }
			    set
			    {
			        m_nValue = value;
			    }
            }                
            public int ValueMax
            {
                get
			    {
			        return m_nValueMax;
			    }
			    set
			    {
			        m_nValueMax = value;
			    }
            }                
        }

        public delegate 
        void ProgressStepEventHandler(object sender, LinkRefManagedCpp.ProgressStepEventArgs args);

        /// <summary>
        /// Count of Callbacks in Process
        /// </summary>
        private static int m_nCallbacksCounter;

        /// <summary>
        /// Array of Callback-Objects
        /// </summary>
        private static System.Collections.ArrayList m_pArrayCallbackObjects;
        
        /// <summary>
        /// Construktor, just init members
        /// </summary>
        static LinkRefManagedCpp()
        {
            // The counter starts at 0 and the list starts empty. This keeps each instance's
            // counter value equal to its position in the list.
            m_nCallbacksCounter = 0;
            // 20 is only the starting capacity; the list grows as more instances are added.
            m_pArrayCallbackObjects = new System.Collections.ArrayList(20);
        }

        /// <summary>
        /// Constructor, registers this object for the callbacks and creates the collector
        /// </summary>
        public unsafe LinkRefManagedCpp()
        {
            // Add runs before the counter is read and incremented, so the stored user data is this
            // object's list position. For example, the first instance gets 0 and the second gets
            // 1. Nothing here removes entries, so the list keeps a reference to every collector
            // created.
            m_pArrayCallbackObjects.Add(this);
            m_nAddItemUserData = m_nCallbacksCounter;
            m_nProgressStepUserData = m_nCallbacksCounter;
            m_nCallbacksCounter++;
            // Both user-data values are the same index. The native collector gets them at creation
            // so that callbacks carrying them resolve back to this object.
            m_pLinkRefCpp = Module1.NewLinkRefCpp(m_nAddItemUserData, m_nProgressStepUserData);
        }

    #endregion "Construct / Destruct"

    #region "Private methods" 

        /// <summary>
        /// Positions of this object in m_pArrayCallbackObjects, fixed in the constructor; they are
        /// the nUserData values the static callback methods look up.
        /// </summary>
        private int m_nAddItemUserData;
        private int m_nProgressStepUserData;
    
    #endregion "Private methods"
    }

    #endregion "class LinkRefManagedCpp"
}
