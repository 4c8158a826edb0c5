/*
 * Reads each file named on the command line, collects the items of the page and its frames, and
 * prints each item as it is added. It then prints the last progress step and every item, both in
 * kind order and in the order found.
 */
using System;
using System.IO;
using LinkRefIEHelper;

/// <summary>
/// Lists the items of a page and its frames: Example.exe page.html [frame.html ...]
/// </summary>
internal class Program
{
    private static void Main(string[] astrFiles)
    {
    LinkRefManagedCpp linkRef = new LinkRefManagedCpp();
    LinkRefManagedCpp.ProgressStepEventArgs lastProgress = null;
    int nItems;

        // At the event, ItemIndex is the place where the new item landed in the kind-ordered list,
        // so reading that place gives the item just added.
        linkRef.AddItemEvent += (sender, args) => Console.WriteLine("added at {0}: '{1}' {2}", args.ItemIndex,
                                                                  linkRef.GetLinkString(args.ItemIndex), Describe(linkRef.GetLinkInfo(args.ItemIndex)));
        linkRef.ProgressStepEvent += (sender, args) => lastProgress = args;

        nItems = linkRef.CollectLinks(Array.ConvertAll(astrFiles, File.ReadAllText));
        Console.WriteLine("progress: {0} of {1}", lastProgress.Value, lastProgress.ValueMax);

        for (int i = 0; i < nItems; i++)
        {
            // The i-th item in kind order and the i-th in the order found often differ.
            Console.WriteLine("{0}: '{1}' {2}    found {0}: {3}", i, linkRef.GetLinkString(i),
                              Describe(linkRef.GetLinkInfo(i)), Describe(linkRef.GetLinkInfoEx(i)));
        }
    }

    private static string Describe(ManagedLinkInfo info)
    {
        return string.Format("{0} doc {1} main {2} sub {3}", info.LinkKind, info.DocIndex, info.MainIndex, info.SubIndex);
    }
}
