/*
 * Paginates a form document for WPF printing. The constructor snapshots the document, computes its
 * sheet slots and keeps only the sheets inside any user-chosen page range; GetPage then draws one
 * kept sheet's slots into a visual, shifted by the supplied origin.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Text.Json;
using Microsoft.Win32;
namespace VectorForms{
public sealed class FormPaginator:System.Windows.Documents.DocumentPaginator{private readonly FormDocument doc;private readonly List<SheetSlot> slots;private readonly List<int> pages;private readonly double originX,originY;
/// <summary>
/// Sheets are zero-based and the dialog's range is one-based, hence n+1; for example PageFrom 2 and
/// PageTo 3 keep sheets 1 and 2.
/// </summary>
public FormPaginator(FormDocument doc,PrintDialog print,double x,double y){this.doc=Store.Clone(doc);slots=Layout.Slots(doc);PageSize=new Size(doc.SheetWidth*Layout.Dip,doc.SheetHeight*Layout.Dip);int maxSheet=slots.Max(s=>s.Sheet)+1;pages=Enumerable.Range(0,maxSheet).Where(n=>print.PageRangeSelection!=PageRangeSelection.UserPages||((n+1>=print.PageRange.PageFrom)&&!(n+1>print.PageRange.PageTo))).ToList();originX=x;originY=y;}
public override bool IsPageCountValid=>true;public override int PageCount=>pages.Count;public override Size PageSize{get;set;}=new Size(793.7007874015749,1122.5196850393702);public override System.Windows.Documents.IDocumentPaginatorSource Source=>null!;
/// <summary>
/// pageNumber indexes the filtered pages list rather than the sheet, so page 0 is sheet 1 in that
/// example; out-of-range requests return Missing.
/// </summary>
public override System.Windows.Documents.DocumentPage GetPage(int pageNumber){if(pageNumber<0||pageNumber>=pages.Count)return System.Windows.Documents.DocumentPage.Missing;var v=new DrawingVisual();using(var c=v.RenderOpen()){c.PushTransform(new TranslateTransform(-originX,-originY));Layout.Wpf(c,Layout.Sheet(doc,slots.Where(s=>s.Sheet==pages[pageNumber]).ToList()));c.Pop();}return new System.Windows.Documents.DocumentPage(v,PageSize,new Rect(PageSize),new Rect(PageSize));}}
}
