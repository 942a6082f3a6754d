/*
 * Builds a roll report PDF from a roll defect history plus values from GD.Settings,
 * GD.SystemSettings and GD.Production, saves it under nqDirectory.pathReports and returns the full
 * path. Page 1 carries the heading, a roll summary and, when a reference image exists, a cropped
 * copy of it. Page 2 holds a per-lane defect chart when label lines were counted. The third page
 * holds a per-lane defect table with totals, and the inspection settings are appended in its lower
 * quarter. Totals computed once at the start feed both the summary and the table footer, and one
 * captured timestamp serves the summary text and the file name.
 */
using AuxiliaryFunctions.Convert;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using TubeSystem;
using Brilato.Core.SystemSettings;
using TubeUtilities;
using Brilato.Pdf;
using Brilato.Pdf.Charts;
using TubePDFHistory;
using TubeResources;
using TubeRollHistory;

namespace Brilato.Core
{
    public static class nqPdfReportCreator
    {
        /// <summary>
        /// Requires a non-empty GD.SystemSettings.RecentOperators, since the summary takes its
        /// first entry with ElementAt(0). Returns the path of the saved file.
        /// </summary>
        public static String CreatePdfReport(PdfRollDefectHistory rollDefectHistoryToCreateReportFrom, String jobNameForReport, PdfTextLanguage PrefferedLanguage)
        {
            Bitmap RefImage = null;
            // The reference image is used only when a reference exists with at least one used row
            // and column; otherwise RefImage stays null and page 1 shows no image.
            if (GD.Memory.mReference != null && GD.Memory.mReference.ColumnsInUse > 0 && GD.Memory.mReference.RowsInUse > 0)
            {
                RefImage = GD.Memory.mReference.ToBitmap();
                // Order matters: rotation comes first, exclusion masks are then drawn on the
                // rotated bitmap, and the crop offset is measured in that rotated image.
                if (GD.Settings.RotateLiveImage)
                    RefImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                if (GD.Production.RunFineInspection && GD.Settings.ExclusionRegions != null)
                    foreach (var exclusionRegion in GD.Settings.ExclusionRegions)
                        nqMaskBitmap.ApplyMask(RefImage, nqConst.ExclusionRegionVisualizationColor, exclusionRegion.GetMask());

                //crop image to object width:
                System.Drawing.Rectangle cropArea = new System.Drawing.Rectangle(
                            GD.Settings.LeftOffsetInReferenceImage, 0,
                            GD.Settings.StripeWidthTotalNumberOfUsedPixels, RefImage.Height);
                // Clone needs the crop rectangle inside the bitmap, so LeftOffsetInReferenceImage
                // plus StripeWidthTotalNumberOfUsedPixels must not exceed the image width. For
                // example, offset 40 and width 1000 keep columns 40 to 1039.
                RefImage = RefImage.Clone(cropArea, RefImage.PixelFormat);
            }

            DateTime now = DateTime.Now;
            // Formats local time as zero-padded fields in the form yyyy-MM-dd HH:mm. The same
            // captured now later builds the file name, so the text and the file name agree.
            String time = now.Year.ToString("0000") + "-" + now.Month.ToString("00") + "-" + now.Day.ToString("00") + " " + now.Hour.ToString("00") + ":" + now.Minute.ToString("00");
            Int32 numberOfLabelLinesPerLane = rollDefectHistoryToCreateReportFrom.LabelLineCounter; // == labelLinesPerLanePerRepeat * Repeats
            Int32 numberOfLabelsTotal = rollDefectHistoryToCreateReportFrom.LabelCounterTotal; // corresponds to "LabelCounter" in ProductionCount.cs
            Int32 numberOfDefectLabelsTotal = rollDefectHistoryToCreateReportFrom.GetDefectiveLabelCounterTotal(GD.Settings.CountLabelsAsBadWhenInspectionIsOff);
            // Percentage of defective labels: 25 of 2000 gives 1.25 and the text "1.25". A zero
            // label total makes the double division yield NaN or infinity rather than throw.
            Double numberOfDefectLabelsTotalInPercent = (Double)numberOfDefectLabelsTotal / (Double)numberOfLabelsTotal * 100;
            String numberOfDefectLabelsTotalInPercentText = numberOfDefectLabelsTotalInPercent.ToString("0.00");

            /////////////////         define PDF page format          //////////////////////////////////////////
            PdfDocument pdfDocument = new PdfDocument(PdfDocumentFormat.A4);

            //define page header: 
            PdfPageHeader pageHeader = pdfDocument.CreateHeaderInCentimeters(2, 0.25, 0.25);
            // Company name and three address lines, one per line, in the left header cell.
            pageHeader.LeftContent.Value = GD.SystemSettings.CompanyName + "\n" + GD.SystemSettings.AddressLine1 + "\n" + GD.SystemSettings.AddressLine2 + "\n" + GD.SystemSettings.AddressLine3;
            
              
            PdfImage logoImg = null;
            String companyLogoFile = System.IO.Path.Combine(nqDirectory.pathNycamConfig, nqFile.CompanyLogoFileName);
            // The logo is optional; without the file, the right header cell receives null.
            if (System.IO.File.Exists(companyLogoFile))
            {
                logoImg = pdfDocument.NewImage(companyLogoFile);
            }

            pageHeader.RightContent.Value = logoImg;         
             
            //define page footer
            PdfPageFooter pageFooter = pdfDocument.CreateFooterInCentimeters(1, 0.25, 0.25);
            pageFooter.LeftContent.Value = String.Format("Roll Report created by TubeScan {0}. JalbeNix GmbH.", nqTubeScanVersion.TubeScanVersion);
            pageFooter.RightContent.Value = "$PAGEMOFN(\"" + UserMessages.PAGE_M_OF_N + "\")$";
              
            //define fonts: 
            PdfTextFont defaultFont = pageHeader.LeftContent.Font;
            PdfTextFont smallFont = new PdfTextFont("Verdana", 10);
            // Chapter text uses twice the header font's em height. The bold font keeps the default
            // size, and smallFont is a fixed 10-point Verdana used for the body texts.
            PdfTextFont chapterFont = new PdfTextFont(defaultFont.Name, 2 * defaultFont.EmHeightInPoints);
            PdfTextFont defaultBoldFont = new PdfTextFont(defaultFont.Name, defaultFont.EmHeightInPoints, FontStyle.Bold);

            /****************      create Page 1: summary for complete roll     ***********************/
            //add chapter heading: 
            PdfPage page1 = pdfDocument.NewPage();
            String chapterHeadingText = "TubeScan " + UserMessages.ROLL_REPORT;            
            // The heading occupies one chapter line at the top of the inner page area, centred.
            PdfArea headingChapterArea = new PdfArea(pdfDocument, page1.PageInnerArea.PosX, page1.PageInnerArea.PosY, page1.PageInnerArea.Width, chapterFont.LineSpacingInPoints);
            PdfTextArea chapterHeading = new PdfTextArea(chapterFont, Color.Black, headingChapterArea, ContentAlignment.TopCenter, chapterHeadingText, PrefferedLanguage);
            page1.Add(chapterHeading);

            //add roll information summary on page 1: 
            String rollSummary = "\n" + UserMessages.OPERATOR + ": " + GD.SystemSettings.RecentOperators.ElementAt(0) +
                                          "\n" + UserMessages.MACHINE_NUMBER + ": " + GD.SystemSettings.MachineNumber +
                                          "\n" + UserMessages.TIME + ": " + time +
                                          "\n\n" + UserMessages.JOB + ": " + jobNameForReport +
                                          "\n" + UserMessages.ROLL_NUMBER + ": " + rollDefectHistoryToCreateReportFrom.RollNumber +
                                          "\n\n" + UserMessages.NUMBER_OF_LABELS_TOTAL + ": " + numberOfLabelsTotal +
                                          "\n" + UserMessages.NUMBER_OF_LABELS_PER_LANE + ": " + numberOfLabelLinesPerLane +
                                          "\n" + UserMessages.NUMBER_OF_DEFECT_LABELS_TOTAL + ": " + numberOfDefectLabelsTotal + " (" + numberOfDefectLabelsTotalInPercentText + " %)";

            // The summary box starts one chapter line below the top and ends at half the inner
            // height. A 700-point inner height and 40-point chapter spacing give a box 310 points
            // tall.
            PdfArea rollSummaryArea = new PdfArea(pdfDocument, page1.PageInnerArea.PosX, page1.PageInnerArea.PosY + chapterFont.LineSpacingInPoints, page1.PageInnerArea.Width, page1.PageInnerArea.Height / 2 - chapterFont.LineSpacingInPoints);
            PdfTextArea rollSummaryTextArea = new PdfTextArea(smallFont, Color.Black, rollSummaryArea, ContentAlignment.TopLeft, rollSummary, PrefferedLanguage);
            page1.Add(rollSummaryTextArea);

            //add reference image on page 1: 
            if (RefImage != null)
            {
                PdfUserImage refImg = pdfDocument.NewUserImage(RefImage);
                // The cropped reference image is placed in the lower half of the inner page area
                // at full inner width.
                page1.AddContent(refImg, 0, page1.PageInnerArea.Height / 2, page1.PageInnerArea.Width, page1.PageInnerArea.Height / 2);
            }
            /****************   create Page 2: chart with defects for all lane  *************************/
            //add page 2: 
            PdfPage page2 = pdfDocument.NewPage();

            //add PdfChart to page 2: This charts displays the total amount of defects per lane for the complete roll
            if (numberOfLabelLinesPerLane > 0)
            {
                // Page 2 is added even when no chart is drawn, so the page numbering after it does
                // not shift when the chart is skipped. The chart receives the full inner page area
                // and the lane count.
                PdfRollDefectHistoryChart chart = new PdfRollDefectHistoryChart(page2, 0, 0, page2.PageInnerArea.Width, page2.PageInnerArea.Height, GD.Settings.NumberOfLanes, rollDefectHistoryToCreateReportFrom);
                chart.SaveToDocument();
            }

            /************      create Page 3: summary for all labels and all lanes         *************/
            //prepare table header and data: 
            DataTable dataTable = new DataTable();
            // Three columns: the 1-based lane number, the defective label count, and the defective
            // percentage of that lane's labels.
            dataTable.Columns.Add(UserMessages.LANE_ID, typeof(int));
            dataTable.Columns.Add(UserMessages.NUMBER_OF_DEFECTS_ABSOLUTE, typeof(int));
            dataTable.Columns.Add(UserMessages.NUMBER_OF_DEFECTS_PERCENT, typeof(double));

            //fill with data
            for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
            {
                // Each lane's percentage divides its own defective count by its own label count,
                // so 3 of 600 gives 0.5. A lane with no labels yields NaN or infinity.
                int labelCounterOfLane = rollDefectHistoryToCreateReportFrom.GetLabelCounterOfLane(i);
                int defectiveLabelCounterOfLane = rollDefectHistoryToCreateReportFrom.GetDefectiveLabelCounterOfLane(i, GD.Settings.CountLabelsAsBadWhenInspectionIsOff);
                DataRow row = dataTable.NewRow();
                row[0] = i + 1;
                row[1] = (int)defectiveLabelCounterOfLane;
                row[2] = (double)((double)defectiveLabelCounterOfLane / (double)labelCounterOfLane * 100);
                dataTable.Rows.Add(row);
            }

            //define headers and data:
            PdfTableDescription description = new PdfTableDescription();
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                // Maps data column i one-to-one onto PDF column i, carrying over its name and
                // type.
                description.Add(new PdfColumnDesc { PdfColumnName = dataTable.Columns[i].ColumnName, DataColumnIdx = i, PdfColumnIdx = i, DataColumnType = dataTable.Columns[i].DataType });
            }

            PdfTable pdfTable = pdfDocument.NewTable(defaultFont, dataTable.Rows.Count, dataTable.Columns.Count, 3, description, null);
            // Imports all dataTable rows into the PDF table.
            pdfTable.ImportDataTable(dataTable, 0, 0, 0, dataTable.Rows.Count);

            //remove existing headers and set new once:
            pdfTable.VisibleHeaders = false;

            //define look and feel for header and footer:
            pdfTable.VisibleLastFooters = false;
            // Header and footer rows share one colour pair, and the body uses the same pair
            // reversed.
            pdfTable.FirstHeadersRow.SetColors(Color.White, Color.Black);
            pdfTable.FootersRow.SetColors(Color.White, Color.Black);
            pdfTable.SetBorders(Color.Black, 1, BorderType.HorizontalColumn);
            pdfTable.SetColors(Color.Black, Color.White);
            // Weights 1, 1, 1 split the table width equally across the three columns.
            pdfTable.SetColumnsWidth(new int[] { 1, 1, 1 });

            // define headers text: 
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                // Header cells are filled explicitly from the data table's column names.
                pdfTable.FirstHeadersRow[i].SetContent(dataTable.Columns[i].ColumnName);
            }
            //set content to footer: 
            pdfTable.FootersRow[0].SetContent(UserMessages.TOTAL);
            // Footer totals reuse the roll-wide values from page 1 rather than sums of the lane
            // rows, and the percentage cell gets the text that was already formatted.
            pdfTable.FootersRow[1].SetContent(numberOfDefectLabelsTotal);
            pdfTable.FootersRow[2].SetContent(numberOfDefectLabelsTotalInPercentText);
            // Body percentages print with two decimals, matching the footer's pre-formatted text.
            pdfTable.Columns[2].SetContentFormat("{0:0.00}");

            //write pdf table into page: 
            pdfTable.SaveToDocument();

            /*******************         add to Page 3: Settings            ***************************/
            //get page 3: 
            PdfPage page4 = pdfDocument.PdfPages[2];

            //create headline "Settings":
            String headlineText = UserMessages.INSPECTION_SETTINGS;
            // The settings block starts at three quarters of the inner height on the third page,
            // PdfPages index 2, and the bold headline gets 1.5 line spacings.
            double headlinePartHeight = 1.5 * defaultBoldFont.LineSpacingInPoints;
            // An inner height of 700 points and a 14-point bold spacing put the headline 525
            // points below the inner top, 21 points tall.
            PdfArea headlinePart = new PdfArea(pdfDocument, page4.PageInnerArea.PosX, page4.PageInnerArea.PosY + page4.PageInnerArea.Height * 3 / 4, page4.PageInnerArea.Width, headlinePartHeight);
            PdfTextArea headline = new PdfTextArea(defaultBoldFont, Color.Black, headlinePart, ContentAlignment.TopLeft, headlineText, PrefferedLanguage);
            page4.Add(headline);

            //header for inspection part 
            string InspectionTypeName;
            // When both flags are set, the name shows the coarse inspection; when neither is set,
            // the localized no-inspection text is used.
            if (GD.Production.RunCoarseInspection)
                InspectionTypeName = "Coarse Inspection";
            else if (GD.Production.RunFineInspection)
                InspectionTypeName = "Fine Inspection";
            else
                InspectionTypeName = UserMessages.NO_INSPECTION;

            String inspectionHeadlineText = UserMessages.INSPECTION_TYPE + ": " + InspectionTypeName + "\n";
            // Reserves 2.5 default line spacings for the inspection-type line, which ends in a
            // newline.
            double inspectionHeadlinePartHeight = 2.5 * defaultFont.LineSpacingInPoints;
            PdfArea inspectionHeadlinePart = new PdfArea(pdfDocument, page4.PageInnerArea.PosX, page4.PageInnerArea.PosY + page4.PageInnerArea.Height * 3 / 4 + headlinePartHeight, page4.PageInnerArea.Width, inspectionHeadlinePartHeight);
            PdfTextArea inspectionHeadline = new PdfTextArea(smallFont, Color.Black, inspectionHeadlinePart, ContentAlignment.TopLeft, inspectionHeadlineText, PrefferedLanguage);
            page4.Add(inspectionHeadline);
            
            //create detail settings information:
            String settingsText = null;
            // The coarse values are written first; when fine inspection also runs, its block
            // replaces them. With neither flag set, settingsText stays null.
            if (GD.Production.RunCoarseInspection)
            {
                settingsText = UserMessages.DEFECT_SIZE + ": " + GD.Settings.DefectInspectionSettingKeyName + " (" + GD.Settings.DefectInspectionSetting.GridX + "; " + GD.Settings.DefectInspectionSetting.GridY
                    + "; " + GD.Settings.DefectInspectionSetting.SearchRadius +  "; " + GD.Settings.DefectInspectionSetting.DefectsInRadius +  ")\n"
                    + UserMessages.BRIGHTNESS + ": " + GD.Settings.LightInspectionSettingKeyName + " (" + GD.Settings.LightInspectionSetting.LightToleranceRed + "; " + GD.Settings.LightInspectionSetting.LightToleranceGreen
                    + "; " + GD.Settings.LightInspectionSetting.LightToleranceBlue + ")\n"
                    + UserMessages.COLOR_SENSITIVITY + ": " + GD.Settings.ColorInspectionSettingKeyName + " (" + GD.Settings.ColorInspectionSetting.ColorToleranceRed + "; " + GD.Settings.ColorInspectionSetting.ColorToleranceGreen
                    + "; " + GD.Settings.ColorInspectionSetting.ColorToleranceBlue + ")\n";
            }
            if (GD.Production.RunFineInspection)
            {
                settingsText = UserMessages.DEFECT_SIZE + ": " + GD.Settings.HRDefectInspectionSettingKeyName + " (" + GD.Settings.HRDefectInspectionSetting.MinWidth + "; " + GD.Settings.HRDefectInspectionSetting.MinHeight
                    + "; " + GD.Settings.HRDefectInspectionSetting.MinDensityInPercent +  ")\n"
                    + UserMessages.BRIGHTNESS + ": " + GD.Settings.HRLightInspectionSettingKeyName + " (" + GD.Settings.HRLightInspectionSetting.LightToleranceRed + "; " + GD.Settings.HRLightInspectionSetting.LightToleranceGreen
                    + "; " + GD.Settings.HRLightInspectionSetting.LightToleranceBlue + ")\n"
                    + UserMessages.COLOR_SENSITIVITY + ": " + GD.Settings.HRColorInspectionSettingKeyName + " (" + GD.Settings.HRColorInspectionSetting.ColorToleranceRed + "; " + GD.Settings.HRColorInspectionSetting.ColorToleranceGreen
                    + "; " + GD.Settings.HRColorInspectionSetting.ColorToleranceBlue + ")\n";
            }
            // Fills what remains of the bottom quarter. With a 700-point height, a 21-point
            // headline and a 30-point type line, the area is 175 - 51 = 124 points tall and starts
            // 51 points below the quarter mark.
            PdfArea detailSettingsPart = new PdfArea(pdfDocument, page4.PageInnerArea.PosX, page4.PageInnerArea.PosY + page4.PageInnerArea.Height * 3 / 4 + headlinePartHeight + inspectionHeadlinePartHeight, page4.PageInnerArea.Width, page4.PageInnerArea.Height / 4 - headlinePartHeight - inspectionHeadlinePartHeight);
            PdfTextArea detailSettingsHeadline = new PdfTextArea(smallFont, Color.Black, detailSettingsPart, ContentAlignment.TopLeft, settingsText, PrefferedLanguage);
            page4.Add(detailSettingsHeadline);

            //save complete document:
            pdfDocument.SaveAllPagesToDocument();

            //create filename for Pdf file:
            String pdfFileNameJobName = jobNameForReport.Replace(" ", "");
            // Spaces and underscores are stripped and letters upper-cased, so the only underscores
            // in the name are separators. A job "Tube_A 12" with roll 7 gives REPORT_TUBEA12_7_
            // followed by the timestamp.
            pdfFileNameJobName = pdfFileNameJobName.Replace("_", "");
            pdfFileNameJobName = pdfFileNameJobName.ToUpper();

            String pdfFileNameRoll = rollDefectHistoryToCreateReportFrom.RollNumber.ToString().Replace(" ", "");
            pdfFileNameRoll = pdfFileNameRoll.Replace("_", "");
            pdfFileNameRoll = pdfFileNameRoll.ToUpper();

            // Same moment as the summary time, but with hyphens throughout, since Windows file
            // names cannot contain colons.
            String pdfFileNameTimeStamp = now.Year.ToString("0000") + "-" + now.Month.ToString("00") + "-" + now.Day.ToString("00") + "-" + now.Hour.ToString("00") + "-" + now.Minute.ToString("00");
            String pdfFileName = "REPORT_" + pdfFileNameJobName + "_" + pdfFileNameRoll + "_" + pdfFileNameTimeStamp + ".pdf";
            // The reports directory is joined with a literal backslash. Two reports for the same
            // job and roll within one minute get the same name.
            pdfFileName = nqDirectory.pathReports + "\\" + pdfFileName;

            //Save pdf document: 
            pdfDocument.SaveToFile(pdfFileName);

            //return filename of saved PDF file: 
            return pdfFileName;
        }
    }
}
