/*
 * Enforces the unregistered numbering allowance on output. Normalise rewrites a document's
 * sequence into the permitted form, Validate rejects anything outside it unless registered, and
 * Check combines that with the registration state and a feature check before anything is produced.
 */
using System;
namespace VectorForms{
public static class OutputPolicy{public static bool Registered=>SharedRegistration.LicensingClient.HasActive();
public static void Normalise(FormDocument d){var s=d.Numbering;s.Start="1";s.Digits=1;s.Step="1";s.End="";s.Skip="";s.Prefix="";s.Suffix="";s.Descending=false;s.Count=Math.Clamp(s.Count,1,100);s.Repeat=Math.Clamp(s.Repeat,1,8);}
/// <summary>
/// The document's own validation always runs first, so registered output still gets structural
/// checks; only the unregistered path tests the numbering fields.
/// </summary>
public static void Validate(FormDocument d,bool registered){d.Validate();if(registered)return;var s=d.Numbering;if(s.Start!="1"||s.Digits!=1||s.Step!="1"||s.Descending||s.End!=""||s.Skip!=""||s.Prefix!=""||s.Suffix!=""||s.Count>100||s.Repeat>8)throw new System.IO.InvalidDataException("Unregistered output allows up to 100 distinct forms numbered 1–100, start 1, no leading zeros, increment 1, and up to eight named copies of each (800 impressions). Multiple-up layout does not reduce this allowance. Choose Use unregistered numbering to adapt an older/custom project, or use an active registration for flexible numbering. Editing and saving remain available.");}
public static void Check(FormDocument d){Validate(d,Registered);FeatureAccess.CheckOutput(d);}}
}
