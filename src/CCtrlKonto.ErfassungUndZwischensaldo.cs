/*
 * Builds PDF reports for one account in the partial CCtrlKonto class: a record of a manual account
 * entry, an interim balance at a cut-off date, and an entry point for the KKV report. Each PDF
 * builder returns null early when DisableReports is set. Otherwise it sets the shared myReportMode
 * and creates a CU_PdfDoc under CCtrlStatistik's accounting report path. Between Open and Close it
 * adds a heading and a two-column label/value table filled from the account's Konto, Person and
 * GPV rows. The int-returning wrappers pass a non-null document to Report_SaveShow_PDF with
 * TRANS_ID and return 0, or return -1 when the builder yields null.
 */
using System;
using System.IO;
using System.Diagnostics;
using ZenmeVio;
using SCUser;
using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelraRa;
using SBUL_BusinessLogic;

namespace TelraRa
{
	public partial class CCtrlKonto : CCtrlReport
	{
		#region Methods

		#region Erfassungsbericht
		//------------------------------------------------------------------------
		// Report 'Erfassungsbericht'
		// Für die manuelle Konterfassung
		//------------------------------------------------------------------------
		public CU_PdfDoc CreateReport_Erfassung_PDFDoc(
			CKonto konto,
			bool preview
			)
		{
			// When DisableReports is set, the method returns null before any log entry or file is
			// created.
			CU_PdfDoc pdf = null;
			if (DisableReports) { return pdf; }

			try
			{
				CU_Logging.Log(U_LogType.ltDebug,
						"Report 'Erfassung' erstellen", string.Empty, string.Empty);

				myReportMode = ReportMode.RM_Erfassung;

				CCtrlStatistik s = CCtrlStatistik.getInstance;
				string kn = konto.KontoNr;

				// For example, KontoNr 123 and Konto_ID 45 give
				// <PathReportsBuchhaltung>\123_KID45_RKME.pdf, so each account gets its own file
				// name.
				string fileName = string.Format(
									@"{0}\{1}_KID{2}_RKME.pdf", s.PathReportsBuchhaltung, kn, konto.Konto_ID);
				string title = CU_GV.KundenName + " - Erfassungsbericht";
				if (preview)
				{
					title = title + " Vorschau";
				}

				string logoName = "";
				// The logo is used only when printing is enabled, the configured path is non-blank
				// and the file exists; otherwise logoName stays empty.
				if (s.PrintKundenLogo && s.KundenLogo.Length > 0)
				{
					if (File.Exists(s.KundenLogo)) { logoName = s.KundenLogo; }
				}
				string ort = CU_GV.KundenOrt;

				CU_PdfDoc pdfm = new CU_PdfDoc(
								 fileName, title, logoName, 80.0f, ort, CUser.getInstance.WinLogin);
				pdf = pdfm;

				// The document is opened before fonts are created from pdfm.BFName and before
				// anything is added to pdfm.Doc.
				pdfm.Open();
				// CP1252 covers the German umlauts used in the labels, such as "ü" in
				// "Sperren-Schlüssel"; NOT_EMBEDDED leaves the font out of the PDF.
				BaseFont bf = BaseFont.CreateFont(
										pdfm.BFName, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
				Font font = new Font(bf, 11, Font.BOLD | Font.UNDERLINE);
				Font fn = new Font(bf, 10, Font.NORMAL);

				pdfm.Doc.Add(new Paragraph(30.0f, "Manuelle Konto-Erfassung", font));

				pdfm.FontSize = 11;
				pdfm.FontAttr = (int)Font.NORMAL;
				pdfm.PadTop = 5;
				pdfm.PadBottom = 0;
				pdfm.PadLeft = 0;
				pdfm.PadRight = 5;
				pdfm.Border = 0;

				// The column weights 1.0 and 2.0 give the label column one third of the table
				// width and the value column two thirds.
				CU_Pdf_Table t = new CU_Pdf_Table(90, 1, 10);
				t.SetPadding(0, 5, 5, 5);
				t.AddColumn(1.0f, 0, 10, 0, 0);
				t.AddColumn(2.0f, 0, 10, 0, 0);

				string erfasstVon = string.Empty;

				// With user control active and a non-blank Name, the author is "Name, Vorname",
				// with the comma only when Vorname is non-blank. Otherwise the account's ChangedBy
				// value is shown.
				if (CUser.UsrCtrlActivated &&
					CUser.getInstance.Name.Trim().Length > 0)
				{
					erfasstVon = CUser.getInstance.Name;
					if (CUser.getInstance.Vorname.Trim().Length > 0)
					{
						erfasstVon += ", ";
						erfasstVon += CUser.getInstance.Vorname;
					}
				}
				else
				{
					erfasstVon = konto.Konto["ChangedBy"].ToString();
				}

				// The second padding value switches between 20 before section headings and 10
				// before ordinary rows.
				t.SetPadding(0, 10, 5, 0);
				t.AddRow(new string[] { "Erfasst von:", erfasstVon });
				t.AddRow(new string[] {
								"Datum:",
								Convert.ToDateTime(konto.Konto["ValidSince"]).ToShortDateString()
								});

				t.SetPadding(0, 20, 5, 0);
				// Section headings are single-cell rows in size 10 bold.
				t.AddRow(new string[] { "Personendaten" }, 10, Font.BOLD, 0);

				t.SetPadding(0, 10, 5, 0);
				t.AddRow(new string[] { "Personennummer:", konto.Person["PERSONEN_NR"].ToString() });

				// The Zusatz row needs the customer feature and the global switch, and a value
				// that is non-null and non-blank after trimming.
				if (
					CCustomerCtrl.getInstance.HasFeature(Feature.NummernZusatz)
					&& GVars.getInstance.NummernZusatz
				)
				{
					string z = "";
					if (konto.Konto["NR_ZUSATZ"] != DBNull.Value)
					{
						z = konto.Konto["NR_ZUSATZ"].ToString().Trim();
					}
					if (z.Length > 0) { t.AddRow(new string[] { "Zusatz:", z }); }
				}

				// erfasstVon is reused for the person's name, built as "NAME, VORNAME" with the
				// comma only when VORNAME is non-blank.
				erfasstVon = konto.Person["NAME"].ToString().Trim();
				if (konto.Person["VORNAME"].ToString().Trim().Length > 0)
				{
					erfasstVon = erfasstVon + ", " + konto.Person["VORNAME"].ToString().Trim();
				}
				t.AddRow(new string[] { "Name:", erfasstVon });

				t.SetPadding(0, 20, 5, 0);
				t.AddRow(new string[] { "Kontodaten" }, 10, Font.BOLD, 0);
				t.SetPadding(0, 10, 5, 0);
				t.AddRow(new string[] { "Kontonummer:", konto.Konto["KONTONR"].ToString() });
				// Under the same feature condition, the account section also shows the Zusatz, the
				// action name and the action date and balance.
				if (
					CCustomerCtrl.getInstance.HasFeature(Feature.NummernZusatz)
					&& GVars.getInstance.NummernZusatz
				)
				{
					string z = "";
					if (konto.Konto["NR_ZUSATZ"] != DBNull.Value)
					{
						z = konto.Konto["NR_ZUSATZ"].ToString().Trim();
					}
					if (z.Length > 0) { t.AddRow(new string[] { "Zusatz:", z }); }

					string k = "";
					if (konto.Konto["AKTIONS_NAME"] != DBNull.Value)
					{
						k = konto.Konto["AKTIONS_NAME"].ToString().Trim();
					}
					if (k.Length > 0) { t.AddRow(new string[] { "Aktion:", k }); }
					// The action date needs both AKTIONS_SALDO and AKTIONS_DATUM to be non-null,
					// and the balance row is added only when the balance is non-zero.
					if (
						konto.Konto["AKTIONS_SALDO"] != DBNull.Value
						&& konto.Konto["AKTIONS_DATUM"] != DBNull.Value
					)
					{
						decimal as_ = Convert.ToDecimal(konto.Konto["AKTIONS_SALDO"]);
						DateTime ad = Convert.ToDateTime(konto.Konto["AKTIONS_DATUM"]);
						t.AddRow(new string[] {"Aktionsdatum:", ad.ToShortDateString()});
						if (as_ != 0)
						{
							// The currency label follows the action date: 31.12.2001 gives "DM",
							// and 01.01.2002 or later gives "EUR".
							string aw = ad < new DateTime(2002, 1, 1) ? "DM" : "EUR";
							t.AddRow(new string[] {
									"Aktionssaldo:", string.Format("{0} {1}", CU_GV.ToCurrency(as_), aw) });
						}
					}
				}

				// The old account number is shown unless it is blank or exactly "0".
				erfasstVon = konto.Konto["ALTEKONTONR"].ToString().Trim();
				if (erfasstVon.Length > 0 && erfasstVon != "0")
				{
					t.AddRow(new string[] { "Alte Kontonummer:", erfasstVon });
				}

				// The row shows the display name from GetGPVNamefromTechName followed by the
				// trimmed technical name in parentheses.
				t.AddRow(new string[] {
					"Produktvariante:",
					string.Format("{0} ({1})",
						CCtrlStD.GetGPVNamefromTechName(konto.GPV["TechName"].ToString().Trim()),
						konto.GPV["TechName"].ToString().Trim())
					});

				// When Eigenkapital is true, Eigenkapital_Jahr is turned into 31 December of that
				// year; for example, 2019 gives 31.12.2019 as a short date.
				if (konto.Konto["Eigenkapital"] != DBNull.Value &&
					Convert.ToBoolean(konto.Konto["Eigenkapital"]))
				{
					int jahr = Convert.ToInt32(konto.Konto["Eigenkapital_Jahr"]);
					DateTime d = new DateTime(jahr, 12, 31);
					t.AddRow(new string[] { "Vereinnahmung:", d.ToShortDateString() });
				}

				// The five lock keys share one cell, separated by pipes. Each non-blank key is
				// shown untrimmed, and a null or blank key shows as "--". For example, key 1 "A"
				// with the rest empty gives "| A | -- | -- | -- | -- |".
				erfasstVon = "| " + ((konto.Konto["SPERREN_SCHL_1"] != DBNull.Value &&
										konto.Konto["SPERREN_SCHL_1"].ToString().Trim().Length > 0) ?
										konto.Konto["SPERREN_SCHL_1"].ToString() + " | " :
										"-- | ");
				erfasstVon += (konto.Konto["SPERREN_SCHL_2"] != DBNull.Value &&
								konto.Konto["SPERREN_SCHL_2"].ToString().Trim().Length > 0) ?
								konto.Konto["SPERREN_SCHL_2"].ToString() + " | " : "-- | ";
				erfasstVon += (konto.Konto["SPERREN_SCHL_3"] != DBNull.Value &&
								konto.Konto["SPERREN_SCHL_3"].ToString().Trim().Length > 0) ?
								konto.Konto["SPERREN_SCHL_3"].ToString() + " | " : "-- | ";
				erfasstVon += (konto.Konto["SPERREN_SCHL_4"] != DBNull.Value &&
								konto.Konto["SPERREN_SCHL_4"].ToString().Trim().Length > 0) ?
								konto.Konto["SPERREN_SCHL_4"].ToString() + " | " : "-- | ";
				erfasstVon += (konto.Konto["SPERREN_SCHL_5"] != DBNull.Value &&
								konto.Konto["SPERREN_SCHL_5"].ToString().Trim().Length > 0) ?
								konto.Konto["SPERREN_SCHL_5"].ToString() + " |" : "-- |";
				t.AddRow(new string[] { "Sperren-Schlüssel (1..5):", erfasstVon });

				// A null flag counts as "nein", the same as false.
				erfasstVon = (konto.Konto["Verlustmeldung"] != DBNull.Value &&
							  Convert.ToBoolean(konto.Konto["Verlustmeldung"])) ? "ja" : "nein";
				t.AddRow(new string[] { "Verlustmeldung:", erfasstVon });

				erfasstVon = (konto.Konto["Zweitbuch"] != DBNull.Value &&
							  Convert.ToBoolean(konto.Konto["Zweitbuch"])) ? "ja" : "nein";
				t.AddRow(new string[] { "Zweitbuch:", erfasstVon });

				if (konto.Konto["DAT_LETZT_KUBU"] != DBNull.Value)
				{
					t.AddRow(new string[] {
							"Letzte Kundenbuchung:",
							Convert.ToDateTime(konto.Konto["DAT_LETZT_KUBU"]).ToShortDateString()
							});
				}

				// The flag is set when the last Buchvorlage falls in the same calendar year as
				// CU_GV.Today; the footer then uses that exact date.
				bool sendendeSparbuch = false;
				DateTime sendendeSparbuchDat = new DateTime();
				if (konto.Konto["LETZTE_BUCH_VORL"] != DBNull.Value)
				{
					sendendeSparbuchDat = Convert.ToDateTime(konto.Konto["LETZTE_BUCH_VORL"]);
					t.AddRow(new string[] {
							"Letzte Buchvorlage:", sendendeSparbuchDat.ToShortDateString() });
					if (sendendeSparbuchDat.Year == CU_GV.Today.Year)
					{
						sendendeSparbuch = true;
					}
				}

				// The Buchsaldo carries its own currency code from BUCHSALDO_W, whereas the
				// current SALDO is always labelled EUR.
				if (konto.Konto["BUCHSALDO"] != DBNull.Value)
				{
					t.AddRow(new string[] {
							"Buchsaldo:",
							CU_GV.ToCurrency(Convert.ToDecimal(konto.Konto["BUCHSALDO"])) + " " +
								konto.Konto["BUCHSALDO_W"].ToString() });
				}

				if (konto.Konto["SALDO"] != DBNull.Value)
				{
					t.AddRow(new string[] {
							"Aktueller Saldo:",
							CU_GV.ToCurrency(Convert.ToDecimal(konto.Konto["SALDO"])) + " EUR" });
				}

				pdfm.Doc.Add(t.Table);

				// Hinweis (Fußzeile):
				int jaj = 0;
				// Only the lowest bit of AbJahresanfang counts: 3 gives 1 (Jahresanfang), 2 gives
				// 0 (Jahresende), and null leaves 0.
				if (konto.Konto["AbJahresanfang"] != DBNull.Value)
				{
					jaj = Convert.ToInt32(konto.Konto["AbJahresanfang"]) & 1;
				}

				// This empty paragraph only adds vertical space before the footer notes.
				pdfm.Doc.Add(new Paragraph(30.0f, " ", fn));
				// A preview gets no footer notes and no signature lines; it differs from the final
				// report in these and the " Vorschau" title suffix.
				if (!preview)
				{
					string f1 = "Zins- und Steuernachträge sowie EK-Wandlungen, die im Rahmen der manuellen Erfassung erzeugt " +
					"werden, fließen in keine Buchungsbelege ein.";
					string f2 = string.Format(
					   "\nDas Sparbuch gilt als importiert mit seinem Saldo per {0}.",
						jaj == 0 ? "Jahresende" : "Jahresanfang");
					// A Buchvorlage date in the current year replaces the Jahresende/Jahresanfang
					// wording with that date.
					if (sendendeSparbuch)
					{
						f2 = string.Format(
					   "\nDas Sparbuch gilt als importiert mit seinem Saldo per {0}.",
					   sendendeSparbuchDat.ToShortDateString());
					}


					pdfm.Doc.Add(new Paragraph(20.0f, f1 + f2, fn));
				}

				if (!preview)
				{
					// Signature lines are added for both "Erstellt" and "Geprueft".
					s.Unterschriften_PDF(pdfm, UZeile.Erstellt | UZeile.Geprueft);
				}

				// Close runs after all content is added, so the returned document is already
				// closed.
				pdfm.Close();

				return pdf;
			}
			catch (Exception e)
			{
				// The error is logged with its message and stack trace. It is then rethrown as a
				// plain Exception carrying only the message, so callers cannot catch it by its
				// original type.
				CU_Logging.Log(U_LogType.ltError,
								"Report Erfassung: ", e.Message, e.StackTrace);
				throw new Exception(e.Message);
			}
		}
		#endregion Erfassungsbericht

		#region Zwischensaldo
		//------------------------------------------------------------------------
		// Report 'Zwischensaldo'
		// Zeigt das Ergebnis der Zinsberechnung für ein Konto zu einem gesetzten
		// Stichtag.
		//------------------------------------------------------------------------
		public int CreateReport_Zwischensaldo(
			CKonto konto,
			C_Factors summen
			)
		{
			// A disabled run returns 0, the same as success, while -1 means the builder returned
			// null.
			if (DisableReports) { return 0; }

			try
			{
				CU_PdfDoc p = CreateReport_Zwischensaldo_PDFDoc(konto, summen);
				if (p != null)
				{
					// The built document is handed to Report_SaveShow_PDF together with TRANS_ID.
					Report_SaveShow_PDF(p, true, TRANS_ID);
					return 0;
				}
				else
				{
					return -1;
				}
			}
			catch (Exception e)
			{
				// Nothing is logged here; exceptions from the builder were already logged inside
				// it before being rethrown.
				throw new Exception(e.Message);
			}
		}

		public CU_PdfDoc CreateReport_Zwischensaldo_PDFDoc(
			CKonto konto,
			C_Factors summen
			)
		{
			CU_PdfDoc pdf = null;
			if (DisableReports) { return pdf; }

			try
			{
				CU_Logging.Log(U_LogType.ltDebug,
						"Report 'Zwischensaldo' erstellen", string.Empty, string.Empty);

				// The shared report mode is set to Zwischensaldo before the document is built.
				myReportMode = ReportMode.RM_Zwischensaldo;

				CCtrlStatistik s = CCtrlStatistik.getInstance;

				string kn = konto.KontoNr;
				// The "_ZSB" suffix keeps this file apart from the entry report ("_RKME") for the
				// same account. This report has no preview variant.
				string fileName = string.Format(
									@"{0}\{1}_KID{2}_ZSB.pdf", s.PathReportsBuchhaltung, kn, konto.Konto_ID);
				string title = CU_GV.KundenName + " - Zwischensaldobericht";
				string logoName = "";
				if (s.PrintKundenLogo && s.KundenLogo.Length > 0)
				{
					if (File.Exists(s.KundenLogo)) { logoName = s.KundenLogo; }
				}
				string ort = CU_GV.KundenOrt;

				CU_PdfDoc pdfm = new CU_PdfDoc(
								 fileName, title, logoName, 80.0f, ort, CUser.getInstance.WinLogin);
				pdf = pdfm;

				pdfm.Open();
				BaseFont bf = BaseFont.CreateFont(
										pdfm.BFName, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
				Font font = new Font(bf, 11, Font.BOLD | Font.UNDERLINE);
				Font f1 = new Font(bf, 11, Font.BOLD);
				Font fn = new Font(bf, 10, Font.NORMAL);

				pdfm.Doc.Add(new Paragraph(30.0f, "Zwischensaldo", font));

				pdfm.FontSize = 11;
				pdfm.FontAttr = (int)Font.NORMAL;
				pdfm.PadTop = 5;
				pdfm.PadBottom = 0;
				pdfm.PadLeft = 0;
				pdfm.PadRight = 5;
				pdfm.Border = 0;

				CU_Pdf_Table t = new CU_Pdf_Table(100, 0, 10);
				t.SetPadding(0, 5, 5, 5);
				t.AddColumn(1.0f, 0, 10, 0, 0);
				t.AddColumn(2.0f, 0, 10, 0, 0);

				// ers and erfasstVon serve only as scratch strings for the address fields.
				string ers = string.Empty;
				string erfasstVon = string.Empty;

				t.SetPadding(0, 20, 5, 0);
				t.AddRow(new string[] { "Kontonummer:", konto.Konto["KONTONR"].ToString() });

				t.SetPadding(0, 10, 5, 0);
				if (
					CCustomerCtrl.getInstance.HasFeature(Feature.NummernZusatz)
					&& GVars.getInstance.NummernZusatz
				)
				{
					string z = "";
					if (konto.Konto["NR_ZUSATZ"] != DBNull.Value)
					{
						z = konto.Konto["NR_ZUSATZ"].ToString().Trim();
					}
					if (z.Length > 0) { t.AddRow(new string[] { "Zusatz:", z }); }

					string k = "";
					if (konto.Konto["AKTIONS_NAME"] != DBNull.Value)
					{
						k = konto.Konto["AKTIONS_NAME"].ToString().Trim();
					}
					if (k.Length > 0) { t.AddRow(new string[] { "Aktion:", k }); }
				}

				erfasstVon = konto.Konto["ALTEKONTONR"].ToString().Trim();
				if (erfasstVon.Length > 0 && erfasstVon != "0")
				{
					t.AddRow(new string[] { "Alte Kontonummer:", erfasstVon });
				}

				t.AddRow(new string[] {
							"Name:", konto.Person["NAME"].ToString().Trim() });
				t.AddRow(new string[] {
							"Vorname:", konto.Person["VORNAME"].ToString().Trim() });
				// The house number suffix is appended without a space: "Hauptstr", "12" and "a"
				// give "Hauptstr 12a".
				t.AddRow(new string[] {
							"Strasse,Nr:",
							konto.Person["Strasse"].ToString().Trim() + " " +
							konto.Person["HausNr"].ToString().Trim()  +
							konto.Person["HausNr_Zusatz"].ToString().Trim()
							});

				ers = konto.Person["POSTLEITZAHL"].ToString().Trim();
				erfasstVon = konto.Person["ORT"].ToString().Trim();
				t.AddRow(new string[] { "Plz, Ort:", string.Format("{0} {1}", ers, erfasstVon) });
				// The cut-off date comes from summen.Ende and is shown in bold.
				t.AddRow(
					new string[] { "Stichtag:", summen.Ende.ToShortDateString() }, 10, Font.BOLD, 0);

				pdfm.Doc.Add(t.Table);

				pdfm.Doc.Add(new Paragraph(20.0f, " "));

				// The balance line uses Kontosaldo_neu and the interest line uses Zinsaufwand,
				// both formatted by ToCurrency and followed by the euro sign.
				pdfm.Doc.Add(new Paragraph(20.0f,
										   string.Format("Der Saldo am Stichtag beträgt:    {0} €.",
														 CU_GV.ToCurrency(summen.Kontosaldo_neu)), f1));
				pdfm.Doc.Add(new Paragraph(20.0f, string.Format("Davon Bruttozinsen bis Stichtag:    {0} €.",
																CU_GV.ToCurrency(summen.Zinsaufwand)), f1));

				// Unlike the entry report, signature lines are always added here.
				s.Unterschriften_PDF(pdfm, UZeile.Erstellt | UZeile.Geprueft);

				pdfm.Close();

				return pdf;
			}
			catch (Exception e)
			{
				CU_Logging.Log(U_LogType.ltError,
								"Report Zwischensaldo: ", e.Message, e.StackTrace);
				throw new Exception(e.Message);
			}
		}
		#endregion Zwischensaldo

		#region KKV (Kundenkontoverordnung)
		//------------------------------------------------------------------------
		// Report 'KKV'
		//------------------------------------------------------------------------
		public int CreateReport_KKV(CKonto konto, DateTime aufldatum)
		{
			// Like the Zwischensaldo wrapper, this returns 0 when disabled or after save/show, and
			// -1 when CreateReport_KKV_PDFDoc yields null for the given aufldatum.
			if (DisableReports) { return 0; }

			try
			{
				CU_Logging.Log(U_LogType.ltDebug,
						"Report 'KKV' erstellen", string.Empty, string.Empty);

				CU_PdfDoc p = CreateReport_KKV_PDFDoc(konto, aufldatum);
				if (p != null)
				{
					Report_SaveShow_PDF(p, true, TRANS_ID);
					return 0;
				}
				else
				{
					return -1;
				}
			}
			catch (Exception e)
			{
				// Exceptions are rethrown without logging here, carrying only the original
				// message.
				throw new Exception(e.Message);
			}
		}

		#endregion KKV (Kundenkontoverordnung)

		#endregion Methods
	}
}
