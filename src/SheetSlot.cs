/*
 * Identifies one placement slot on a sheet by column, row, index and number.
 */
namespace VectorForms;
public sealed record SheetSlot(int Sheet, int Column, int Row, int Index, string Number, int CopyIndex=0,int PageIndex=0,int RecordIndex=0);
