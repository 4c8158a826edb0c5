/*
 * Runs the collector through its wrapper on small page and frame strings and checks item strings,
 * kinds and indexes in both orders, progress steps, out-of-range results and list reset. Collect
 * rebuilds the kind-ordered list from add events alone, so several tests rely on each event's
 * index being the item's place when added.
 */
using System.Collections.Generic;
using System.Linq;
using LinkRefIEHelper;
using Xunit;

public class LinkRefManagedCppTests
{
    /// <summary>
    /// These give nine items: end tags and the hidden input add none, and input q takes sub index 1
    /// because the hidden input still counts as a control.
    /// </summary>
    private const string Page = "<a name=top></a><A HREF=\"page.html\">x</a><form action='/f'><input type=hidden name=h>"
                              + "<input name=q></form><IMG src=logo.gif><a href=#top>";
    private const string Frame = "<embed src=e.swf><area href=map.html><applet code=C.class>";

    private static string Describe(ManagedLinkInfo info)
    {
        return info.LinkKind + " " + info.DocIndex + " " + info.MainIndex + " " + info.SubIndex;
    }

    private static List<string> Collect(LinkRefManagedCpp linkRef, params string[] astrDocuments)
    {
        List<string> list = new List<string>();

        // An item inserted before others shifts them up by one, as the sorted insert does, so
        // after the last event the list is in kind order.
        linkRef.AddItemEvent += (sender, args) => list.Insert(args.ItemIndex, linkRef.GetLinkString(args.ItemIndex));
        int nItems = linkRef.CollectLinks(astrDocuments);

        Assert.Equal(nItems, list.Count);
        return list;
    }

    [Fact]
    public void CollectRaisesAddItemEventAtEachItemsPlace()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        // Kinds run Link, Ref, Applet, Form, TextBox, Image, Embed; within a kind items keep the
        // order found across documents, so map.html follows page.html and #top.
        Assert.Equal(new[] { "page.html", "#top", "map.html", "top", "C.class", "/f", "q", "logo.gif", "e.swf" },
                     Collect(linkRef, Page, Frame));
    }

    [Fact]
    public void ProgressStepCountsTagsReadInAllDocuments()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();
        List<string> steps = new List<string>();

        linkRef.ProgressStepEvent += (sender, args) => steps.Add(args.Value + "/" + args.ValueMax);
        linkRef.CollectLinks(new[] { "<p><a href=x></a>", "</p>" });
        // The tags are <p>, <a>, </a> in the first document and </p> in the second, four in all,
        // and end tags count as read.
        Assert.Equal(new[] { "1/4", "2/4", "3/4", "4/4" }, steps);
    }

    [Fact]
    public void GetLinkStringGivesShortAndLongStrings()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        Collect(linkRef, "<a href='1234567'><a href=\"12345678\"><a href=''><img src=" + new string('s', 300) + ">"
                         + "<applet name=n code=c><form name=n action=a><input value=v name=n></form><embed x=1>");
        // 1234567 and 12345678 sit on each side of the inline length; code beats name and name
        // beats value; the bare embed gives an empty string.
        Assert.Equal(new[] { "1234567", "12345678", "", "c", "a", "n", new string('s', 300), "" },
                     new[] { 0, 1, 2, 3, 4, 5, 6, 7 }.Select(linkRef.GetLinkString));
    }

    [Fact]
    public void GetLinkInfoGivesKindAndIndexesInListOrder()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        Collect(linkRef, Page, Frame);
        // MainIndex counts each kind per document, so the page's second link is 1 while the
        // frame's area restarts at 0.
        Assert.Equal(new[] { "Link 0 0 0", "Link 0 1 0", "Link 1 0 0", "Ref 0 0 0", "Applet 1 0 0",
                             "Form 0 0 0", "TextBox 0 0 1", "Image 0 0 0", "Embed 1 0 0" },
                     new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }.Select(n => Describe(linkRef.GetLinkInfo(n))));
    }

    [Fact]
    public void GetLinkInfoExGivesItemsInOrderFound()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        Collect(linkRef, Page, Frame);
        Assert.Equal(new[] { "Ref 0 0 0", "Link 0 0 0", "Form 0 0 0", "TextBox 0 0 1", "Image 0 0 0",
                             "Link 0 1 0", "Embed 1 0 0", "Link 1 0 0", "Applet 1 0 0" },
                     new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }.Select(n => Describe(linkRef.GetLinkInfoEx(n))));
    }

    [Fact]
    public void EachObjectReceivesOnlyItsOwnEvents()
    {
        LinkRefManagedCpp first = new LinkRefManagedCpp();
        LinkRefManagedCpp second = new LinkRefManagedCpp();
        // With no documents first stays empty, and its progress handler is added only afterwards.
        List<string> firstList = Collect(first);
        int nFirstSteps = 0;

        first.ProgressStepEvent += (sender, args) => nFirstSteps++;
        Assert.Equal(new[] { "b", "c" }, Collect(second, "<a href=b><a href=c>"));
        Assert.Empty(firstList);
        Assert.Equal(0, nFirstSteps);
        Assert.Null(first.GetLinkString(0));
    }

    [Fact]
    public void GettersGiveNullOutOfRange()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        Assert.Null(linkRef.GetLinkInfo(0));
        Collect(linkRef, "<a href=x>");
        foreach (int n in new[] { -1, 1 })
        {
            Assert.Null(linkRef.GetLinkInfo(n));
            Assert.Null(linkRef.GetLinkInfoEx(n));
            Assert.Null(linkRef.GetLinkString(n));
        }
    }

    [Fact]
    public void FormControlsTakeTheirFormsIndexes()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        Collect(linkRef, "<input name=out><form><button></button><input type=HIDDEN><select></select></form><select>"
                         + "<form><input type=submit><input type=reset><input type=button><input type=image>"
                         + "<input type=checkbox><input type=radio><input type=password><input><textarea></textarea>");
        // Inputs and selects outside a form add nothing; the hidden input still takes sub index 1,
        // so the select gets 2.
        Assert.Equal(new[] { "Form 0 0 0", "Button 0 0 0", "ComboBox 0 0 2", "Form 0 1 0", "Button 0 1 0", "Button 0 1 1",
                             "Button 0 1 2", "Button 0 1 3", "CheckBox 0 1 4", "RadioButton 0 1 5", "TextBox 0 1 6",
                             "TextBox 0 1 7", "TextBox 0 1 8" },
                     Enumerable.Range(0, 13).Select(n => Describe(linkRef.GetLinkInfoEx(n))));
        Assert.Null(linkRef.GetLinkInfoEx(13));
    }

    [Fact]
    public void AnchorsAndAreasNeedHrefOrName()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        // A bare anchor and a named area add nothing, and HREF matches in any case.
        Assert.Equal(new[] { "h", "t" }, Collect(linkRef, "<a><area name=n><area HREF=h><a Name='t'>"));
        Assert.Equal(LinkKind.Ref, linkRef.GetLinkInfo(1).LinkKind);
    }

    [Fact]
    public void EachCollectStartsNewList()
    {
        LinkRefManagedCpp linkRef = new LinkRefManagedCpp();

        Collect(linkRef, "<a href=first><img src=i>");
        // The second collect frees the first list, leaving one item.
        Assert.Equal(1, linkRef.CollectLinks(new[] { "<a href=second>" }));
        Assert.Equal("second", linkRef.GetLinkString(0));
        Assert.Null(linkRef.GetLinkString(1));
    }
}
