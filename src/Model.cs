/*
 * Defines the form document's data: placed elements, line items and the numbering sequence.
 * Sequence.Values expands the settings into the printed numbers, each repeated for its copies, and
 * NextStart reads the last of them to find where a following run should begin.
 */
using System;
using System.Linq;
using System.Globalization;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace VectorForms{
public sealed class Element{
/// <summary>
/// Text shows on one line, images show their name, and other kinds show the kind (lines by
/// orientation) plus position.
/// </summary>
[JsonIgnore]public string DisplayLabel=>Kind=="Text"?Text.Replace('\n',' '):Kind=="Image"?"Image · "+Text:(Kind=="Line"?(W==0?"Vertical line":H==0?"Horizontal line":"Line"):Kind)+$" · {X:0.#}, {Y:0.#} mm";
public string Id{get;set;}=Guid.NewGuid().ToString("N");
public string Kind{get;set;}="Text";public string Text{get;set;}="Text";public string Colour{get;set;}="#172B3A";public string ImageData{get;set;}="";public string FontFamily{get;set;}="Arial";public string PdfData{get;set;}="";
public bool Bold{get;set;}public bool Locked{get;set;}
public double X{get;set;}=15;public double Y{get;set;}=15;public double W{get;set;}=60;public double H{get;set;}=8;public double FontSize{get;set;}=10;public double Stroke{get;set;}=.25;public double Opacity{get;set;}=1;
public int PdfPage{get;set;}}
/// <summary>
/// Amount rounds half away from zero, so quantity 3 at rate 0.335 gives 1.005, stored as 1.01.
/// </summary>
public sealed class Item{public string Number{get;set;}="001";public string Description{get;set;}="";public decimal Quantity{get;set;}=1;public decimal Rate{get;set;}=0;public decimal Amount=>decimal.Round(Quantity*Rate,2,MidpointRounding.AwayFromZero);}
public sealed class Sequence
{
    public string Start {get;set;}="1";public string End {get;set;}="";public string Step {get;set;}="1";public string Skip {get;set;}="";public string Prefix {get;set;}="";public string Suffix {get;set;}="";
    public int Count {get;set;}=8;public int Repeat {get;set;}=1;public int Digits {get;set;}=1;public int Columns {get;set;}=1;public int Rows {get;set;}=1;
    public bool CutStack {get;set;}public bool Descending {get;set;}public bool DownFirst {get;set;}
    public List<string> Values()
    {
        // NumberStyles.None accepts only digits, rejecting signs, spaces and separators; the
        // 30-character limit counts leading zeros.
        if (!BigInteger.TryParse(Start, NumberStyles.None, CultureInfo.InvariantCulture, out var current) ||
            !BigInteger.TryParse(Step, NumberStyles.None, CultureInfo.InvariantCulture, out var delta) || delta <= 0 ||
            Start.Length > 30 || Step.Length > 30) throw new InvalidDataException("Start and increment must be positive whole numbers of at most 30 digits (start may be zero).");
        if (Count < 1 || Count > 10000 || Repeat < 1 || Repeat > 100 || Digits is < 1 or > 30 || Columns is < 1 or > 4 || Rows is < 1 or > 4 ||
            (long)Count * Repeat > 10000) throw new InvalidDataException("Use 1–10,000 unique numbers, 1–100 repeats, 1–30 digits and 1–4 rows/columns; at most 10,000 form impressions per run.");
        if (Prefix.Length > 40 || Suffix.Length > 40)
            throw new InvalidDataException("Number prefix/suffix: maximum 40 characters each.");
        var skipped = new HashSet<BigInteger>();
        foreach (var s in Skip.Split([',',';',' ','\r','\n'],StringSplitOptions.RemoveEmptyEntries))
            if (s.Length > 30 || !BigInteger.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var value)) throw new InvalidDataException("Skipped numbers must be non-negative whole numbers separated by commas.");
            else skipped.Add(value);
        BigInteger? stop = null;
        if (End.Trim().Length>0)
        {
            if(End.Length>30 || !BigInteger.TryParse(End,NumberStyles.None,CultureInfo.InvariantCulture,out var endNumber) ||
               (!Descending && endNumber<current) || (Descending && endNumber>current)) throw new InvalidDataException("End number must be in the selected sequence direction from Start.");
            stop=endNumber;
        }
        var result=new List<string>();
        // n counts distinct numbers emitted and steps counts the steps taken; each step either emits
        // or lands on a distinct skipped value, so Count plus skips plus one bounds the loop.
        for(int n=0,steps=0;n<Count;)
        {
            // Descending runs stop before going below zero; either direction stops once past End.
            if(current<0)break;if(stop is not null&&(Descending?current<stop:current>stop))break;
            if(++steps>Count+skipped.Count+1)throw new InvalidDataException("Sequence could not advance. Check skipped numbers.");
            if(!skipped.Contains(current)){
                if(current.ToString().Length>30)throw new InvalidDataException("Sequence exceeds 30 digits.");
                // Example: Start 8, Step 2, Digits 3, Prefix A, Repeat 2 yields A008, A008, A010,
                // A010.
                var v=Prefix+current.ToString(CultureInfo.InvariantCulture).PadLeft(Digits,'0')+Suffix;for(int repeat=0;repeat<Repeat;repeat++)result.Add(v);n++;
            }
            current+=Descending?-delta:delta;
        }
        if(result.Count==0)throw new InvalidDataException("This range produces no numbers. Check end, skips and direction.");
        return result;
    }
    public string NextStart()
    {var values=Values();var lastNumberText=values[^1][Prefix.Length..^Suffix.Length];
     // For Start 1, Step 5 and Count 3 the values end at 11, so the next start is 16, padded to
     // Digits.
     var next=BigInteger.Parse(lastNumberText,CultureInfo.InvariantCulture)+(Descending?-1:1)*BigInteger.Parse(Step,CultureInfo.InvariantCulture);
     if(next<0||next.ToString().Length>30)throw new InvalidDataException("There is no valid next start in this direction.");
     return next.ToString().PadLeft(Digits,'0');}
}
}
