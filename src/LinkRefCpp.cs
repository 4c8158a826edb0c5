using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LinkRefIEHelper;

#region "LinkInfo"

/// <summary>
/// Native item of the list: its string (the text inline when it is shorter than
/// 8 characters, else a pointer to an allocated buffer), then its kind and indexes
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 44)]
internal unsafe struct LinkInfo
{
    /// <summary>
    /// Inline text: up to 7 characters plus the terminating '\0'.
    /// </summary>
    [FieldOffset(4)] public fixed char m_achText[8];
    /// <summary>
    /// Shares its bytes with m_achText; holds a buffer only when m_nCapacity is 8 or more.
    /// </summary>
    [FieldOffset(4)] public char* m_pchText;
    [FieldOffset(20)] public int m_nLength;
    /// <summary>
    /// 7 for inline text, else the length; FreeLinks frees m_pchText only when this is 8 or more.
    /// </summary>
    [FieldOffset(24)] public int m_nCapacity;
    [FieldOffset(28)] public int m_nKind;
    [FieldOffset(32)] public int m_nDocIndex;
    [FieldOffset(36)] public int m_nMainIndex;
    [FieldOffset(40)] public int m_nSubIndex;
}

#endregion "LinkInfo"

#region "LinkRefCpp"

/// <summary>
/// Native collector: the items of a page and its frames, ordered by kind and
/// in the order found, and the user data it hands to the callbacks
/// </summary>
internal unsafe struct LinkRefCpp
{
    /// <summary>
    /// Both arrays point to the same items, so items are freed through m_ppFound alone. Each array
    /// has one slot per tag read, enough because a tag adds at most one item.
    /// </summary>
    public LinkInfo** m_ppSorted;
    public LinkInfo** m_ppFound;
    public int m_nCount;
    public int m_nAddItemUserData;
    public int m_nProgressUserData;
}

#endregion "LinkRefCpp"

#region "Module1"

internal partial class Module1
{
    private static Regex m_regexTag = new Regex(@"<(/?)([A-Za-z]\w*)([^>]*)>");
    private static Regex m_regexAttribute = new Regex(@"([\w:-]+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?");
    private static string[] m_astrControls = { "button", "input", "select", "textarea" };
    private static string[] m_astrTextAttributes = { "href", "src", "code", "action", "name", "value" };

    /// <summary>
    /// Creates the collector with the user data for its callbacks
    /// </summary>
    unsafe public static LinkRefCpp* NewLinkRefCpp(int nAddItemUserData, int nProgressUserData)
    {
    // AllocHGlobal leaves the memory as it was; the struct is zeroed next so the first FreeLinks
    // sees a count of 0.
    LinkRefCpp* pLinkRefCpp = (LinkRefCpp*)Marshal.AllocHGlobal(sizeof(LinkRefCpp));

        *pLinkRefCpp = new LinkRefCpp();
        pLinkRefCpp->m_nAddItemUserData = nAddItemUserData;
        pLinkRefCpp->m_nProgressUserData = nProgressUserData;
        return pLinkRefCpp;
    }

    /// <summary>
    /// The n-th item of the list, ordered by kind; null when out of range
    /// </summary>
    unsafe public static LinkInfo* GetLinkInfo(LinkRefCpp* pLinkRefCpp, int nItem)
    {
        // Before any collect m_nCount is 0, so every index gives null.
        return (nItem < 0 || nItem >= pLinkRefCpp->m_nCount) ? null : pLinkRefCpp->m_ppSorted[nItem];
    }

    /// <summary>
    /// The n-th item in the order found; null when out of range
    /// </summary>
    unsafe public static LinkInfo* GetLinkInfoEx(LinkRefCpp* pLinkRefCpp, int nItem)
    {
        return (nItem < 0 || nItem >= pLinkRefCpp->m_nCount) ? null : pLinkRefCpp->m_ppFound[nItem];
    }

    /// <summary>
    /// Starts a new list with the items of the page (astrDocuments[0]) and its frames,
    /// calls back as it adds each item and after each tag read
    /// </summary>
    /// <returns>the number of items</returns>
    unsafe public static int CollectLinks(LinkRefCpp* pLinkRefCpp, string[] astrDocuments)
    {
    // Tags are matched once and kept, so the total is known before any item is added and can size
    // the arrays and be reported as the progress maximum.
    MatchCollection[] aTags = new MatchCollection[astrDocuments.Length];
    int nTags = 0;
    int nRead = 0;

        // A new call drops and frees the previous list.
        FreeLinks(pLinkRefCpp);
        for (int nDoc = 0; nDoc < astrDocuments.Length; nDoc++)
        {
            aTags[nDoc] = m_regexTag.Matches(astrDocuments[nDoc]);
            nTags += aTags[nDoc].Count;
        }
        pLinkRefCpp->m_ppSorted = (LinkInfo**)Marshal.AllocHGlobal(nTags * sizeof(LinkInfo*));
        pLinkRefCpp->m_ppFound = (LinkInfo**)Marshal.AllocHGlobal(nTags * sizeof(LinkInfo*));

        for (int nDoc = 0; nDoc < astrDocuments.Length; nDoc++)
        {
        // Counts restart in each document, so a frame's first link has main index 0 again. Only
        // kinds of non-control tags index this; controls take nForm and nControl.
        int[] anKindCount = new int[(int)LinkKind.Embed + 1];
        // -1 while outside a form; controls there make no item.
        int nForm = -1;
        int nControl = 0;

            foreach (Match tag in aTags[nDoc])
            {
            // Lower-cased so tag names match in any case; attribute names are matched ignoring
            // case by the dictionary.
            string strName = tag.Groups[2].Value.ToLowerInvariant();
            Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool bEnd = tag.Groups[1].Value == "/";
            bool bControl = Array.IndexOf(m_astrControls, strName) >= 0;
            int nKind;

                foreach (Match attribute in m_regexAttribute.Matches(tag.Groups[3].Value))
                {
                    // Only one of the double-quoted, single-quoted or bare groups matches and the
                    // others give "", so this is the value, or "" for a bare name. A repeated
                    // attribute keeps its last value.
                    attributes[attribute.Groups[1].Value] = attribute.Groups[2].Value + attribute.Groups[3].Value + attribute.Groups[4].Value;
                }
                nKind = bEnd ? -1 : GetKind(strName, attributes);

                if (bEnd && strName == "form")
                {
                    nForm = -1;
                }
                else if (bControl && !bEnd && nForm >= 0)
                {
                    if (nKind >= 0)
                    {
                        AddLink(pLinkRefCpp, GetText(attributes), nKind, nDoc, nForm, nControl);
                    }
                    nControl++;
                }
                else if (!bControl && nKind >= 0)
                {
                    if (nKind == (int)LinkKind.Form)
                    {
                        // Taken before the increment below, so the form and its controls share one
                        // main index: the second form is main 1 and its controls are "0 1 n".
                        nForm = anKindCount[nKind];
                        nControl = 0;
                    }
                    AddLink(pLinkRefCpp, GetText(attributes), nKind, nDoc, anKindCount[nKind]++, 0);
                }

                // Called for every tag, end tags and tags without an item included. nRead runs
                // across all documents, so the last call gives nTags of nTags.
                ProgressCallback(++nRead, nTags, pLinkRefCpp->m_nProgressUserData);
            }
        }

        return pLinkRefCpp->m_nCount;
    }

    /// <summary>
    /// The kind of item a start tag makes, -1 for none
    /// </summary>
    private static int GetKind(string strName, Dictionary<string, string> attributes)
    {
    string strType;

        switch (strName)
        {
            case "a":
                // href wins over name; an anchor with neither makes no item.
                return attributes.ContainsKey("href") ? (int)LinkKind.Link : attributes.ContainsKey("name") ? (int)LinkKind.Ref : -1;
            case "area":
                return attributes.ContainsKey("href") ? (int)LinkKind.Link : -1;
            case "applet":
                return (int)LinkKind.Applet;
            case "form":
                return (int)LinkKind.Form;
            case "img":
                return (int)LinkKind.Image;
            case "embed":
                return (int)LinkKind.Embed;
            case "button":
                return (int)LinkKind.Button;
            case "select":
                return (int)LinkKind.ComboBox;
            case "textarea":
                return (int)LinkKind.TextBox;
            case "input":
                // strType stays null without a type, so a missing or unknown type (password) makes
                // a TextBox.
                attributes.TryGetValue("type", out strType);
                switch ((strType ?? "").ToLowerInvariant())
                {
                    case "submit":
                    case "reset":
                    case "button":
                    case "image":
                        return (int)LinkKind.Button;
                    case "checkbox":
                        return (int)LinkKind.CheckBox;
                    case "radio":
                        return (int)LinkKind.RadioButton;
                    case "hidden":
                        return -1;
                }
                return (int)LinkKind.TextBox;
        }

        return -1;
    }

    /// <summary>
    /// The item's string: the first of its href, src, code, action, name and value
    /// </summary>
    private static string GetText(Dictionary<string, string> attributes)
    {
    string strText;

        // Order matters: "<form name=n action=a>" gives "a", and an input with name and value
        // gives its name.
        foreach (string strAttribute in m_astrTextAttributes)
        {
            if (attributes.TryGetValue(strAttribute, out strText))
            {
                return strText;
            }
        }

        return "";
    }

    /// <summary>
    /// Inserts a new item at its place in the list, ordered by kind, and calls back with that place
    /// </summary>
    unsafe private static void AddLink(LinkRefCpp* pLinkRefCpp, string strText,
                                       int nKind, int nDoc, int nMainIndex, int nSubIndex)
    {
    LinkInfo* pLinkInfo = (LinkInfo*)Marshal.AllocHGlobal(sizeof(LinkInfo));
    char* pchText = pLinkInfo->m_achText;
    int nPlace = pLinkRefCpp->m_nCount;

        // Eight or more characters plus the terminator don't fit inline: "1234567" stays inline,
        // "12345678" takes a 9-character buffer.
        if (strText.Length >= 8)
        {
            pchText = (char*)Marshal.AllocHGlobal((strText.Length + 1) * sizeof(char));
            pLinkInfo->m_pchText = pchText;
        }
        for (int i = 0; i < strText.Length; i++)
        {
            pchText[i] = strText[i];
        }
        pchText[strText.Length] = '\0';
        pLinkInfo->m_nLength = strText.Length;
        // Keeps the rule FreeLinks relies on: 8 or more exactly when a buffer was allocated.
        pLinkInfo->m_nCapacity = Math.Max(strText.Length, 7);
        pLinkInfo->m_nKind = nKind;
        pLinkInfo->m_nDocIndex = nDoc;
        pLinkInfo->m_nMainIndex = nMainIndex;
        pLinkInfo->m_nSubIndex = nSubIndex;

        // Insertion step: only items of a strictly higher kind move, so items of one kind stay in
        // the order found.
        while (nPlace > 0 && pLinkRefCpp->m_ppSorted[nPlace - 1]->m_nKind > nKind)
        {
            pLinkRefCpp->m_ppSorted[nPlace] = pLinkRefCpp->m_ppSorted[nPlace - 1];
            nPlace--;
        }
        pLinkRefCpp->m_ppSorted[nPlace] = pLinkInfo;
        pLinkRefCpp->m_ppFound[pLinkRefCpp->m_nCount++] = pLinkInfo;

        // nPlace is the place at this moment; later items of a lower kind shift it.
        ItemAddedCallback(nPlace, pLinkRefCpp->m_nAddItemUserData);
    }

    /// <summary>
    /// Frees the items of the list and empties it
    /// </summary>
    unsafe private static void FreeLinks(LinkRefCpp* pLinkRefCpp)
    {
        // Walks m_ppFound only; m_ppSorted holds the same pointers, and freeing through both would
        // free each item twice.
        for (int i = 0; i < pLinkRefCpp->m_nCount; i++)
        {
            if (pLinkRefCpp->m_ppFound[i]->m_nCapacity >= 8)
            {
                Marshal.FreeHGlobal((IntPtr)pLinkRefCpp->m_ppFound[i]->m_pchText);
            }
            Marshal.FreeHGlobal((IntPtr)pLinkRefCpp->m_ppFound[i]);
        }
        Marshal.FreeHGlobal((IntPtr)pLinkRefCpp->m_ppSorted);
        Marshal.FreeHGlobal((IntPtr)pLinkRefCpp->m_ppFound);
        // A count of 0 keeps the getters from reading the freed arrays.
        pLinkRefCpp->m_nCount = 0;
    }
}

#endregion "Module1"
