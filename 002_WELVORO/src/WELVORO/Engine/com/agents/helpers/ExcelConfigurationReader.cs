using welvoro.model.api.com.agent;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CommandLine;

namespace welvoro.engine.com.agents.helpers;

public class ExcelConfigurationReader
{
    private SpreadsheetDocument _document;

    public ExcelConfigurationReader(string path)
    {
        SpreadsheetDocument document = SpreadsheetDocument.Open(path, isEditable: false);
        _document = document;
    }

    public Dictionary<string, string> GetAgentConfiguration(string agentType)
    {
        Dictionary<string, string> config = new Dictionary<string, string>();

        return config;
    }

    /// <summary>
    /// Scans sheets in order for a row whose first cell equals agentType; the next row is taken as
    /// the header and every later row on that sheet, up to the first blank row, as one
    /// configuration, keyed by header name. Returns an empty list when no sheet has a match.
    /// </summary>
    public List<Dictionary<string, string>> GetAgentConfigurationList(string agentType)
    {
        bool foundConfiguration = false;
        bool lookingForConfigurationValues = false;
        uint nextRowIndex = 0;

        List<string> header = new List<string>();
        List<Dictionary<string, string>> configurationList = new List<Dictionary<string, string>>();

        WorkbookPart workbookPart = _document.WorkbookPart;

        foreach (Sheet worksheet in workbookPart.Workbook.Descendants<Sheet>())
        {
            SheetData sheetData = ((WorksheetPart)workbookPart.GetPartById(worksheet.Id)).Worksheet.GetFirstChild<SheetData>();

            foundConfiguration = false;

            // Once the header has been read, every following row is treated as values until a blank
            // row, so a later agent block on the same sheet is not collected.
            foreach (Row row in sheetData)
            {
                // Search for the configuration values
                if (lookingForConfigurationValues == true)
                {
                    // A blank row that the sheet leaves out ends the block
                    if (row.RowIndex is not null && row.RowIndex.Value != nextRowIndex) { break; }
                    nextRowIndex += 1;

                    Dictionary<string, string> configuration = new Dictionary<string, string>();
                    int headerPtr = 0;

                    foreach (Cell cell in row.Descendants<Cell>())
                    {
                        // Cells without a value are skipped but still advance headerPtr, so
                        // later values stay under their own header names. Cells past the header
                        // are skipped.
                        if (cell.CellValue is not null && headerPtr < header.Count)
                        {
                            // Parse cell value
                            string value = getCellContent(cell, workbookPart);

                            // Add to config
                            configuration[header[headerPtr]] = value;
                        }

                        // Iterate
                        headerPtr += 1;
                    }

                    // A row without any element is blank and ends the block
                    if (configuration.Count == 0) { break; }
                    configurationList.Add(configuration);
                }

                // Looking for the configuration header
                if (foundConfiguration == true)
                {
                    foreach (Cell cell in row.Descendants<Cell>())
                    {
                        // Parse cell value
                        string value = getCellContent(cell, workbookPart);

                        // Store value
                        header.Add(value);
                    }

                    // Clearing this flag lets the check below run again on the header row itself,
                    // but the header's first cell would have to equal agentType to re-trigger.
                    foundConfiguration = false;
                    lookingForConfigurationValues = true;
                    nextRowIndex = (row.RowIndex?.Value ?? 0) + 1;
                }

                // Try to find the configuration
                if (foundConfiguration == false)
                {
                    // FirstOrDefault() returns null on a row that has no cells.
                    Cell firstCell = row.Descendants<Cell>().FirstOrDefault();

                    if (firstCell?.CellValue is not null)
                    {
                        string value = getCellContent(firstCell, workbookPart);

                        if ( value == agentType)
                        {
                            foundConfiguration = true;
                        }
                    }
                }
            }

            // Don't look in other worksheets
            if (lookingForConfigurationValues == true)
            {
                break;
            }
        }

        return configurationList;
    }

    private string getCellContent(Cell cell, WorkbookPart workbookPart)
    {
        string value = "";
        int sstIndex;

        // A numeric inner text with the shared string data type is read as an index into the shared
        // string table; other values are returned as their raw text.
        if ( int.TryParse(cell.InnerText, out sstIndex) && cell.DataType is not null && cell.DataType.Value == CellValues.SharedString)
        {
            // Shared string id
            value = workbookPart.SharedStringTablePart.SharedStringTable
                                                      .Elements<SharedStringItem>()
                                                      .ElementAt(sstIndex).InnerText;
        } else {
            // Number, boolean, date and time, or string formula
            value = cell.CellValue?.InnerText ?? "";
        }

        return value;
    }
}
