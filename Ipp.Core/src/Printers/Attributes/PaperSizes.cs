/*
 * Keeps a fixed table from each PageSize to a PaperSizeInfo, and offers a reverse lookup from a
 * width and height back to a PageSize. Each PaperSizeInfo carries a self-describing media name
 * such as iso_a4_210x297mm and sizes in hundredths of a millimetre. ISO entries give their sizes
 * as literals, A4 being 21000 by 29700. Inch-based entries are converted while the type
 * initializes, through the two InchToIppSize overloads. GetPaperSize only reads the table: it
 * scans for an exact match and falls back to A4. The table is built once and shared by every
 * caller, and its PaperSizeInfo objects have public setters, so changing one changes what every
 * lookup sees.
 */
using System.Collections.Generic;
using System.Linq;
using Ipp.Core.Jobs.Enums;
using System.Collections.Immutable;

namespace Ipp.Core.Printers.Attributes
{
  /// <summary>
  /// Static-only class, so the table and the lookup need no instance. The List initializer runs
  /// once, before any member is first used. Each PageSize may appear only once in List. A repeated
  /// key with a different PaperSizeInfo makes CreateRange throw, which surfaces as a
  /// TypeInitializationException on first use of the class.
  /// </summary>
  public static class PaperSizes
  {
    /// <summary>
    /// Returns the PageSize whose stored XSize equals x and whose YSize equals y exactly, with no
    /// tolerance and no rotation. GetPaperSize(21590, 27940) gives Letter. The swapped
    /// GetPaperSize(27940, 21590) gives A4, and so does any size off by one unit. Zero, negative or
    /// unknown sizes also yield A4, so a result of A4 doesn't prove the size was found in the
    /// table.
    /// </summary>
    public static PageSize GetPaperSize(int x, int y)
    {
      // Lazy LINQ query over the dictionary's key/value pairs; nothing runs until Count() below.
      // First() then runs the query again, so one call can walk the table twice, each pass linear
      // in the number of entries.
      var r = List.Where(p => p.Value.XSize == x && p.Value.YSize == y).Select(p => p.Key);
      // If two entries ever share the same dimensions, First() takes whichever the
      // ImmutableDictionary enumerates first. That order follows the dictionary's internal
      // hashing, not the order the entries are written in the table.
      if (r.Count() > 0)
        return r.First();
      else
        return PageSize.A4;
    }

    /// <summary>
    /// Converts a whole number of inches to hundredths of a millimetre: one inch is 25.4 mm, or
    /// 2540 hundredths. Integer literals such as InchToIppSize(11) bind to this overload, so no
    /// rounding happens on this path.
    /// </summary>
    private static int InchToIppSize(int inches)
    {
      // Exact integer product: 8 inches gives 20320 and 11 gives 27940. Inputs above 845,466
      // inches give a product beyond int range.
      return (inches * 2540);
    }

    /// <summary>
    /// Double overload for fractional inch sizes such as 8.5 or 4.375; double literals in the table
    /// bind here, not to the int version. The product is rounded to the nearest hundredth of a
    /// millimetre and then cast to int. The cast is exact because the rounded value is already
    /// whole.
    /// </summary>
    private static int InchToIppSize(double inches)
    {
      // AwayFromZero matters on exact halves. 4.375 gives 11112.5, stored as 11113, and 3.875
      // gives 9842.5, stored as 9843; banker's rounding would give 11112 and 9842. Other values
      // round to the nearest whole number: 12.69 gives about 32232.6 and then 32233, 19.17 gives
      // about 48691.8 and then 48692, and 8.5 gives exactly 21590.
      return (int)System.Math.Round(inches * 2540, System.MidpointRounding.AwayFromZero);
    }

    // Paper sizes accepted http://www.pwg.org/chartering/20110921-pwg-8/pwg-8-media.xlsx
    public static readonly IImmutableDictionary<PageSize, PaperSizeInfo> List = ImmutableDictionary.CreateRange(new[]
    {
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A4, new PaperSizeInfo("iso_a4_210x297mm", 21000,29700)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A3, new PaperSizeInfo("iso_a3_297x420mm", 29700,42000)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A0, new PaperSizeInfo("iso_a0_841x1189mm", 84100,118900)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A1, new PaperSizeInfo("iso_a1_594x841mm", 59400,84100)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A2, new PaperSizeInfo("iso_a2_420x594mm", 42000,59400)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A5, new PaperSizeInfo("iso_a5_148x210mm", 14800,21000)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A6, new PaperSizeInfo("iso_a6_105x148mm", 10500,14800)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A7, new PaperSizeInfo("iso_a7_74x105mm", 7400,10500)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A8, new PaperSizeInfo("iso_a8_52x74mm", 5200,7400)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A9, new PaperSizeInfo("iso_a9_37x52mm", 3700,5200)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A10, new PaperSizeInfo("iso_a10_26x37mm", 2600,3700)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B0, new PaperSizeInfo("iso_b0_1000x1414mm", 100000,141400)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B1, new PaperSizeInfo("iso_b1_707x1000mm", 70700,100000)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B2, new PaperSizeInfo("iso_b2_500x707mm", 50000,70700)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B3, new PaperSizeInfo("iso_b3_353x500mm", 35300,50000)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B4, new PaperSizeInfo("iso_b4_250x353mm", 25000,35300)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B5, new PaperSizeInfo("iso_b5_176x250mm", 17600,25000)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B6, new PaperSizeInfo("iso_b6_125x176mm", 12500,17600)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B7, new PaperSizeInfo("iso_b7_88x125mm", 8800,12500)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B8, new PaperSizeInfo("iso_b8_62x88mm", 6200,8800)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B9, new PaperSizeInfo("iso_b9_44x62mm", 4400,6200)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.B10, new PaperSizeInfo("iso_b10_31x44mm", 3100,4400)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C0, new PaperSizeInfo("iso_c0_917x1297mm", 91700,129700)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C1, new PaperSizeInfo("iso_c1_648x917mm", 64800,91700)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C2, new PaperSizeInfo("iso_c2_458x648mm", 45800,64800)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C3, new PaperSizeInfo("iso_c3_324x458mm", 32400,45800)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C4, new PaperSizeInfo("iso_c4_229x324mm", 22900,32400)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C5, new PaperSizeInfo("iso_c5_162x229mm", 16200,22900)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C6, new PaperSizeInfo("iso_c6_114x162mm", 11400,16200)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C7, new PaperSizeInfo("iso_c7_81x114mm", 8100,11400)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C8, new PaperSizeInfo("iso_c8_57x81mm", 5700,8100)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C9, new PaperSizeInfo("iso_c9_40x57mm", 4000,5700)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C10, new PaperSizeInfo("iso_c10_28x40mm", 2800,4000)),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S5x7, new PaperSizeInfo("na_5x7_5x7in", InchToIppSize(5), InchToIppSize(7))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S6x9, new PaperSizeInfo("na_6x9_6x9in", InchToIppSize(6), InchToIppSize(9))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S7x9, new PaperSizeInfo("na_7x9_7x9in", InchToIppSize(7), InchToIppSize(9))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S9x11, new PaperSizeInfo("na_9x11_9x11in", InchToIppSize(9), InchToIppSize(11))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S10x11, new PaperSizeInfo("na_10x11_10x11in", InchToIppSize(10), InchToIppSize(11))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S10x13, new PaperSizeInfo("na_10x13_10x13in", InchToIppSize(10), InchToIppSize(13))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S10x14, new PaperSizeInfo("na_10x14_10x14in", InchToIppSize(10), InchToIppSize(14))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S10x15, new PaperSizeInfo("na_10x15_10x15in", InchToIppSize(10), InchToIppSize(15))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S11x12, new PaperSizeInfo("na_11x12_11x12in", InchToIppSize(11), InchToIppSize(12))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S11x15, new PaperSizeInfo("na_11x15_11x15in", InchToIppSize(11), InchToIppSize(15))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.S12x9, new PaperSizeInfo("na_12x19_12x19in", InchToIppSize(12), InchToIppSize(19))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.A2_4, new PaperSizeInfo("na_a2_4.375x5.75in", InchToIppSize(4.375), InchToIppSize(5.75))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.ArchA, new PaperSizeInfo("na_arch-a_9x12in", InchToIppSize(9), InchToIppSize(12))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.ArchB, new PaperSizeInfo("na_arch-b_12x18in", InchToIppSize(12), InchToIppSize(18))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.ArchC, new PaperSizeInfo("na_arch-c_18x24in", InchToIppSize(18), InchToIppSize(24))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.ArchD, new PaperSizeInfo("na_arch-d_24x36in", InchToIppSize(24), InchToIppSize(36))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.ArchE2, new PaperSizeInfo("na_arch-e2_26x38in", InchToIppSize(26), InchToIppSize(38))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.ArchE3, new PaperSizeInfo("na_arch-e3_27x39in", InchToIppSize(27), InchToIppSize(39))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.ArchE, new PaperSizeInfo("na_arch-e_36x48in", InchToIppSize(36), InchToIppSize(48))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.BPlus, new PaperSizeInfo("na_b-plus_12x19.17in", InchToIppSize(12), InchToIppSize(19.17))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C5_6, new PaperSizeInfo("na_c5_6.5x9.5in", InchToIppSize(6.5), InchToIppSize(9.5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.C, new PaperSizeInfo("na_c_17x22in", InchToIppSize(17), InchToIppSize(22))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.D, new PaperSizeInfo("na_d_22x34in", InchToIppSize(22), InchToIppSize(34))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.E, new PaperSizeInfo("na_e_34x44in", InchToIppSize(34), InchToIppSize(44))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Edp, new PaperSizeInfo("na_edp_11x14in", InchToIppSize(11), InchToIppSize(14))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.EurEdp, new PaperSizeInfo("na_eur-edp_12x14in", InchToIppSize(12), InchToIppSize(14))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Executive, new PaperSizeInfo("na_executive_7.25x10.5in", InchToIppSize(7.25), InchToIppSize(10.5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.F, new PaperSizeInfo("na_f_44x68in", InchToIppSize(44), InchToIppSize(68))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.FanfoldEur, new PaperSizeInfo("na_fanfold-eur_8.5x12in", InchToIppSize(8.5), InchToIppSize(12))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.FanfoldUs, new PaperSizeInfo("na_fanfold-us_11x14.875in", InchToIppSize(11), InchToIppSize(14.875))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Foolscap, new PaperSizeInfo("na_foolscap_8.5x13in", InchToIppSize(8.5), InchToIppSize(13))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.GovtLegal, new PaperSizeInfo("na_govt-legal_8x13in", InchToIppSize(8), InchToIppSize(13))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.GovtLetter, new PaperSizeInfo("na_govt-letter_8x10in", InchToIppSize(8), InchToIppSize(10))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Index3x5, new PaperSizeInfo("na_index-3x5_3x5in", InchToIppSize(3), InchToIppSize(5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Index4x6Ext, new PaperSizeInfo("na_index-4x6-ext_6x8in", InchToIppSize(6), InchToIppSize(8))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Index4x6, new PaperSizeInfo("na_index-4x6_4x6in", InchToIppSize(4), InchToIppSize(6))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Index5x8, new PaperSizeInfo("na_index-5x8_5x8in", InchToIppSize(5), InchToIppSize(8))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Invoice, new PaperSizeInfo("na_invoice_5.5x8.5in", InchToIppSize(5.5), InchToIppSize(8.5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Ledger, new PaperSizeInfo("na_ledger_11x17in", InchToIppSize(11), InchToIppSize(17))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.LegalExtra, new PaperSizeInfo("na_legal-extra_9.5x15in", InchToIppSize(9.5), InchToIppSize(15))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Legal, new PaperSizeInfo("na_legal_8.5x14in", InchToIppSize(8.5), InchToIppSize(14))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.LetterExtra, new PaperSizeInfo("na_letter-extra_9.5x12in", InchToIppSize(9.5), InchToIppSize(12))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.LetterPlus, new PaperSizeInfo("na_letter-plus_8.5x12.69in", InchToIppSize(8.5), InchToIppSize(12.69))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Letter, new PaperSizeInfo("na_letter_8.5x11in", InchToIppSize(8.5), InchToIppSize(11))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Monarch, new PaperSizeInfo("na_monarch_3.875x7.5in", InchToIppSize(3.875), InchToIppSize(7.5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Number9, new PaperSizeInfo("na_number-9_3.875x8.875in", InchToIppSize(3.875), InchToIppSize(8.875))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Number10, new PaperSizeInfo("na_number-10_4.125x9.5in", InchToIppSize(4.125), InchToIppSize(9.5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Number11, new PaperSizeInfo("na_number-11_4.5x10.375in", InchToIppSize(4.5), InchToIppSize(10.375))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Number12, new PaperSizeInfo("na_number-12_4.75x11in", InchToIppSize(4.75), InchToIppSize(11))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Number14, new PaperSizeInfo("na_number-14_5x11.5in", InchToIppSize(5), InchToIppSize(11.5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Oficio, new PaperSizeInfo("na_oficio_8.5x13.4in", InchToIppSize(8.5), InchToIppSize(13.4))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Personal, new PaperSizeInfo("na_personal_3.625x6.5in", InchToIppSize(3.625), InchToIppSize(6.5))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.Quarto, new PaperSizeInfo("na_quarto_8.5x10.83in", InchToIppSize(8.5), InchToIppSize(10.83))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.SuperA, new PaperSizeInfo("na_super-a_8.94x14in", InchToIppSize(8.94), InchToIppSize(14))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.SuperB, new PaperSizeInfo("na_super-b_13x19in", InchToIppSize(13), InchToIppSize(19))),
      new KeyValuePair<PageSize, PaperSizeInfo>(PageSize.WideFormat, new PaperSizeInfo("na_wide-format_30x42in", InchToIppSize(30), InchToIppSize(42)))
    });
  }
}
