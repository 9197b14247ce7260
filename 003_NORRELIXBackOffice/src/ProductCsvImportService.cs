/*
 * Turns a comma-separated file into preview rows, then into product create or update calls.
 * BuildPreview maps the file's headers onto fixed keys and loads category and tax lookups keyed by
 * NormalizeKey. For each row it finds any existing product by code or barcode and lays the row's
 * non-blank cells over that product's stored values. Each preview row then holds either a
 * ProductSaveRequest or an error message. ImportPreview reloads both lookups and uses only rows
 * marked CanImport. For each one it resolves the category by name, inserting it when allowed, and
 * calls ProductService to update when a product id is set or to create otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static class ProductCsvImportService
    {
        /// <summary>
        /// Nothing is written to the database here, even when createMissingCategories is true. The
        /// flag only decides whether an unknown category is an error or a pending creation. Errors
        /// before the loop reach the caller, while per-row problems are caught inside
        /// BuildPreviewRow.
        /// </summary>
        public static List<ProductImportPreviewRow> BuildPreview(MySqlConnection conn, string filePath, bool createMissingCategories)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new Exception("Choose a CSV file first.");

            if (!File.Exists(filePath))
                throw new Exception("CSV file not found.");

            // A file with only a header, or only blank lines after it, also gives zero rows and so
            // the empty-file error.
            List<CsvRow> rows = ParseCsv(filePath);
            if (rows.Count == 0)
                throw new Exception("The CSV file is empty.");

            // Both maps are loaded once and shared by every row, so all rows are checked against
            // the same snapshot.
            Dictionary<string, long> categories = LoadCategoryMap(conn);
            Dictionary<string, long> taxes = LoadTaxMap(conn);
            List<ProductImportPreviewRow> preview = new List<ProductImportPreviewRow>();

            foreach (CsvRow row in rows)
            {
                // BuildPreviewRow queries the database for each row, so a file of n rows runs up
                // to 2n lookups plus the product loads.
                preview.Add(BuildPreviewRow(conn, row, categories, taxes, createMissingCategories));
            }

            return preview;
        }

        /// <summary>
        /// A null sequence is treated as empty and gives an all-zero result. Each row is saved on
        /// its own, so a failure is counted and recorded with its row number while later rows still
        /// run.
        /// </summary>
        public static ProductImportResult ImportPreview(MySqlConnection conn, IEnumerable<ProductImportPreviewRow> rows, bool createMissingCategories)
        {
            ProductImportResult result = new ProductImportResult();
            // Lookups are reloaded rather than taken from the preview, so changes made since the
            // preview are seen. The category map also grows as ResolveCategoryId inserts
            // categories, so a second row naming the same new category reuses the first row's id.
            Dictionary<string, long> categories = LoadCategoryMap(conn);
            Dictionary<string, long> taxes = LoadTaxMap(conn);

            foreach (ProductImportPreviewRow row in rows ?? Enumerable.Empty<ProductImportPreviewRow>())
            {
                // Preview error rows have CanImport false and no Request, so they are skipped and
                // appear in no count of the result.
                if (row == null || !row.CanImport || row.Request == null)
                    continue;

                try
                {
                    // Working on a copy leaves the preview row's request unchanged, so the same
                    // preview list can be imported again without the ids resolved here.
                    ProductSaveRequest request = CloneRequest(row.Request);
                    // The category is resolved again by name because the preview left its id at 0
                    // for a category that did not exist yet. With createMissingCategories false,
                    // an unknown name throws and the row counts as failed.
                    request.CategoryId = ResolveCategoryId(conn, categories, row.CategoryName, createMissingCategories);
                    // ResolveTaxRateId keeps a positive id and turns anything else into null. So a
                    // new product whose tax cell was blank is saved with no tax rate.
                    request.TaxRateId = ResolveTaxRateId(taxes, request.TaxRateId, row.Message);

                    if (request.ProductId.HasValue && request.ProductId.Value > 0)
                    {
                        ProductService.UpdateSimpleProduct(conn, request);
                        result.Updated++;
                    }
                    else
                    {
                        ProductService.CreateSimpleProduct(conn, request);
                        result.Created++;
                    }
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.FailedMessages.Add("Row " + row.RowNumber.ToString(CultureInfo.InvariantCulture) + ": " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Never throws: the row starts as an error and becomes Ready only after every check and
        /// parse below succeeds. Any exception, including bad numbers, bad true/false values or
        /// database errors from the lookup, leaves Status "Error", CanImport false and the
        /// exception text as Message.
        /// </summary>
        private static ProductImportPreviewRow BuildPreviewRow(
            MySqlConnection conn,
            CsvRow row,
            Dictionary<string, long> categories,
            Dictionary<string, long> taxes,
            bool createMissingCategories)
        {
            ProductImportPreviewRow preview = new ProductImportPreviewRow
            {
                RowNumber = row.RowNumber,
                Action = "Create",
                Status = "Error",
                Message = "",
                CanImport = false
            };

            try
            {
                string plu = row.Get("code");
                string barcode = row.Get("barcode");
                // The code lookup wins over the barcode, so a row whose code matches one product
                // and whose barcode matches another updates the code match.
                ProductRecord existing = FindExisting(conn, plu, barcode);
                preview.Action = existing == null ? "Create" : "Update";
                preview.Code = !string.IsNullOrWhiteSpace(plu) ? plu.Trim() : (existing != null ? existing.InternalCode ?? "" : "");

                // A non-blank cell overrides the existing product's value and a blank cell keeps
                // it. For a new product, blank cells fall back to the defaults given below.
                string name = ChooseText(row.Get("name"), existing != null ? existing.Name : null);
                if (string.IsNullOrWhiteSpace(name))
                    throw new Exception("Name is required.");

                string categoryName = ChooseText(row.Get("category"), existing != null ? existing.CategoryName : null);
                if (string.IsNullOrWhiteSpace(categoryName))
                    throw new Exception("Category is required.");

                // Names are compared after NormalizeKey, so "Soft Drinks", "soft-drinks" and
                // "SOFTDRINKS" all match the same category.
                if (!categories.ContainsKey(NormalizeKey(categoryName)) && !createMissingCategories)
                    throw new Exception("Category not found: " + categoryName);

                string taxText = row.Get("tax_rate");
                long taxRateId;
                long parsedTaxRateId;
                // Only a non-blank tax cell has to resolve. A blank one keeps the existing
                // product's rate, or leaves a new product without a rate.
                if (!string.IsNullOrWhiteSpace(taxText) && !TryResolveTaxRateId(taxes, taxText, out taxRateId))
                    throw new Exception("Tax rate not found: " + taxText);

                // FindExisting can only return a product when the code or barcode is non-blank, so
                // this rejects only new rows that have neither.
                if (existing == null && string.IsNullOrWhiteSpace(preview.Code) && string.IsNullOrWhiteSpace(barcode))
                    throw new Exception("New product rows require Internal Code or Barcode.");

                ProductSaveRequest request = new ProductSaveRequest
                {
                    ProductId = existing != null ? existing.ProductId : (long?)null,
                    StockItemId = existing != null ? existing.StockItemId : (long?)null,
                    InternalCode = preview.Code,
                    Name = name,
                    Barcode = ChooseText(barcode, existing != null ? existing.Barcode : null),
                    CategoryId = categories.TryGetValue(NormalizeKey(categoryName), out parsedTaxRateId) ? parsedTaxRateId : 0,
                    TaxRateId = !string.IsNullOrWhiteSpace(taxText)
                        ? (TryResolveTaxRateId(taxes, taxText, out parsedTaxRateId) ? (long?)parsedTaxRateId : null)
                        : (existing != null ? existing.TaxRateId : (long?)null),
                    SellPrice = ParseDecimalOrDefault(row.Get("sell_price"), existing != null ? existing.SellPrice : 0m),
                    CostPrice = ParseDecimalOrDefault(row.Get("cost_price"), existing != null ? existing.CostPrice : 0m),
                    OpeningStock = existing == null ? ParseDecimalOrDefault(row.Get("opening_stock"), 0m) : 0m,
                    MinStock = ParseDecimalOrDefault(row.Get("min_stock"), existing != null ? existing.MinStock : 0m),
                    TrackStock = ParseBoolOrDefault(row.Get("track_stock"), existing != null ? existing.TrackStock : true),
                    Active = ParseBoolOrDefault(row.Get("active"), existing != null ? existing.Active : true),
                    Scalable = ParseBoolOrDefault(row.Get("scalable"), existing != null ? existing.Scalable : false),
                    EmbeddedType = NormalizeEmbeddedType(ChooseText(row.Get("embedded_type"), existing != null ? existing.EmbeddedType : null)),
                    Unit = ChooseText(row.Get("unit"), existing != null ? existing.Unit : null, "each"),
                    ImagePath = ChooseText(row.Get("image_path"), existing != null ? existing.ImagePath : null),
                    ShowOnCustomerDisplay = ParseBoolOrDefault(row.Get("show_on_customer_display"), existing != null ? existing.ShowOnCustomerDisplay : false),
                    OnlineVisible = ParseBoolOrDefault(row.Get("sell_online"), existing != null ? existing.OnlineVisible : true)
                };

                preview.Name = request.Name;
                preview.CategoryName = categoryName;
                preview.Request = request;
                preview.Status = "Ready";
                preview.CanImport = true;
                // The ignored-opening-stock note outranks the category note. So an update row that
                // has an opening_stock value and a new category shows only the stock note.
                preview.Message = existing != null && !string.IsNullOrWhiteSpace(row.Get("opening_stock"))
                    ? "Opening stock ignored for updates."
                    : (categories.ContainsKey(NormalizeKey(categoryName)) ? "Ready to import." : "Category will be created.");
            }
            catch (Exception ex)
            {
                // Raw cells are shown because the name and category may not have been resolved
                // before the failure.
                preview.Name = row.Get("name");
                preview.CategoryName = row.Get("category");
                preview.Message = ex.Message;
            }

            return preview;
        }

        /// <summary>
        /// Copies every property that BuildPreviewRow sets. A property added to ProductSaveRequest
        /// must also be copied here, or it is lost on import.
        /// </summary>
        private static ProductSaveRequest CloneRequest(ProductSaveRequest req)
        {
            return new ProductSaveRequest
            {
                ProductId = req.ProductId,
                StockItemId = req.StockItemId,
                InternalCode = req.InternalCode,
                Name = req.Name,
                Barcode = req.Barcode,
                CategoryId = req.CategoryId,
                TaxRateId = req.TaxRateId,
                SellPrice = req.SellPrice,
                CostPrice = req.CostPrice,
                OpeningStock = req.OpeningStock,
                MinStock = req.MinStock,
                TrackStock = req.TrackStock,
                Active = req.Active,
                Scalable = req.Scalable,
                EmbeddedType = req.EmbeddedType,
                Unit = req.Unit,
                ImagePath = req.ImagePath,
                ShowOnCustomerDisplay = req.ShowOnCustomerDisplay,
                OnlineVisible = req.OnlineVisible
            };
        }

        /// <summary>
        /// The first line is the header, and each later non-blank line is one record that
        /// ParseCsvLine splits on its own. Cells are stored under mapped header keys, and lookups
        /// ignore case.
        /// </summary>
        private static List<CsvRow> ParseCsv(string filePath)
        {
            string[] lines = File.ReadAllLines(filePath);
            if (lines.Length == 0)
                return new List<CsvRow>();

            List<string> headerFields = ParseCsvLine(lines[0]);
            if (headerFields.Count == 0)
                throw new Exception("The CSV header row is empty.");

            // Headers that MapHeader does not know become "" and their columns are dropped. If two
            // columns map to one key, such as "Price" and "Sell Price", the later column's value
            // is kept.
            string[] headers = headerFields
                .Select(MapHeader)
                .ToArray();

            List<CsvRow> rows = new List<CsvRow>();
            for (int i = 1; i < lines.Length; i++)
            {
                // Skipped lines are still counted, so RowNumber stays equal to the file line
                // number.
                if (string.IsNullOrWhiteSpace(lines[i]))
                    continue;

                List<string> fields = ParseCsvLine(lines[i]);
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int col = 0; col < headers.Length; col++)
                {
                    string key = headers[col];
                    if (string.IsNullOrWhiteSpace(key))
                        continue;
                    // Cells beyond the header count are ignored. Missing trailing cells become "",
                    // which later reads as blank and falls back to the existing or default value.
                    values[key] = col < fields.Count ? fields[col].Trim() : "";
                }

                rows.Add(new CsvRow
                {
                    RowNumber = i + 1,
                    Values = values
                });
            }

            return rows;
        }

        /// <summary>
        /// Splits on commas outside double quotes. A quote toggles quoted mode and is dropped, and
        /// inside quotes a doubled quote adds one literal quote. Example: a,"b,""c""",d gives a,
        /// then b,"c", then d. The last field is always added, so an empty line gives one empty
        /// field.
        /// </summary>
        internal static List<string> ParseCsvLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                        continue;
                    }

                    inQuotes = !inQuotes;
                    continue;
                }

                if (ch == ',' && !inQuotes)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(ch);
            }

            fields.Add(current.ToString());
            return fields;
        }

        /// <summary>
        /// Works on the NormalizeKey form, so "Selling Price", "selling_price" and "SellingPrice"
        /// all become "sellingprice" and map to "sell_price".
        /// </summary>
        private static string MapHeader(string header)
        {
            string key = NormalizeKey(header);
            switch (key)
            {
                case "code":
                case "internalcode":
                case "plucode":
                case "itemcode":
                case "sku":
                    return "code";
                case "name":
                case "productname":
                case "description":
                    return "name";
                case "barcode":
                case "barcode1":
                    return "barcode";
                case "category":
                case "group":
                case "groupname":
                    return "category";
                case "sellingprice":
                case "price":
                case "sellprice":
                    return "sell_price";
                case "costprice":
                    return "cost_price";
                case "openingstock":
                case "openingqty":
                    return "opening_stock";
                case "minimumstock":
                case "minstock":
                    return "min_stock";
                case "trackstock":
                    return "track_stock";
                case "active":
                    return "active";
                case "unit":
                    return "unit";
                case "taxrate":
                case "tax":
                    return "tax_rate";
                case "scalable":
                case "weighted":
                    return "scalable";
                case "embeddedtype":
                    return "embedded_type";
                case "image":
                case "imagepath":
                    return "image_path";
                case "showoncustomerdisplay":
                case "customdisplay":
                case "showondisplay":
                case "customerdisplay":
                    return "show_on_customer_display";
                case "sellonline":
                case "onlinevisible":
                case "publishonline":
                    return "sell_online";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Lowercases and keeps only letters and digits, so "Zero-Rated" gives "zerorated" and
        /// "7.5%" gives "75". Headers, category names and tax keys all pass through it, so names
        /// that differ only in punctuation share a key.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Returns the first non-blank argument, trimmed, or "" when all are blank; it never
        /// returns null.
        /// </summary>
        private static string ChooseText(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "";
        }

        private static string ChooseText(string preferred, string fallback, string finalDefault)
        {
            string value = ChooseText(preferred, fallback);
            return string.IsNullOrWhiteSpace(value) ? finalDefault : value;
        }

        /// <summary>
        /// The invariant culture is tried first, so "12.50" parses the same on any machine, and the
        /// current culture is tried only when that fails. Text that neither culture accepts throws,
        /// which turns the row into an error.
        /// </summary>
        private static decimal ParseDecimalOrDefault(string value, decimal fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            decimal parsedInvariant;
            if (decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsedInvariant))
                return parsedInvariant;

            decimal parsedCurrent;
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsedCurrent))
                return parsedCurrent;

            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsedInvariant))
                return parsedInvariant;

            throw new Exception("Invalid decimal value: " + value);
        }

        internal static bool ParseBoolOrDefault(string value, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            // Matching ignores case and surrounding spaces. Anything outside these lists, such as
            // "maybe", throws and marks the row as an error.
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "y":
                case "active":
                    return true;
                case "0":
                case "false":
                case "no":
                case "n":
                case "inactive":
                    return false;
                default:
                    throw new Exception("Invalid true/false value: " + value);
            }
        }

        private static string NormalizeEmbeddedType(string value)
        {
            string normalized = (value ?? "none").Trim().ToLowerInvariant();
            if (normalized != "price" && normalized != "weight")
                return "none";

            return normalized;
        }

        /// <summary>
        /// Looks up the id by code first and then by barcode, and loads the full record through
        /// ProductService.GetByProductId. ORDER BY id LIMIT 1 picks the lowest id when several rows
        /// match. Returns null when both inputs are blank or nothing matches.
        /// </summary>
        private static ProductRecord FindExisting(MySqlConnection conn, string code, string barcode)
        {
            string cleanCode = (code ?? "").Trim();
            string cleanBarcode = (barcode ?? "").Trim();

            if (cleanCode.Length > 0)
            {
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT p.id
FROM plu_items p
WHERE p.plu_code=@code
ORDER BY p.id
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@code", cleanCode);
                    object result = cmd.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                        return ProductService.GetByProductId(conn, Convert.ToInt64(result));
                }
            }

            if (cleanBarcode.Length > 0)
            {
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT b.plu_id
FROM plu_barcodes b
WHERE b.barcode=@barcode
ORDER BY b.id
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@barcode", cleanBarcode);
                    object result = cmd.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                        return ProductService.GetByProductId(conn, Convert.ToInt64(result));
                }
            }

            return null;
        }

        /// <summary>
        /// When two category names normalize to the same key, the later one in the list wins.
        /// </summary>
        private static Dictionary<string, long> LoadCategoryMap(MySqlConnection conn)
        {
            Dictionary<string, long> map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            List<LookupItem> groups = DbHelper.GetPluGroups(conn);
            foreach (LookupItem item in groups)
            {
                if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                    map[NormalizeKey(item.Name)] = item.Id;
            }
            return map;
        }

        /// <summary>
        /// Collects every text a tax cell may hold: each rate's name, its percentage, zero-rate
        /// words and yes/no words for the default rates. Later assignments overwrite earlier ones,
        /// so the default aliases added after the loop win over a rate with the same name.
        /// </summary>
        private static Dictionary<string, long> LoadTaxMap(MySqlConnection conn)
        {
            Dictionary<string, long> map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            List<TaxRateItem> items = DbHelper.GetTaxRates(conn);
            long defaultTaxableId = ResolveDefaultTaxableRateId(items);
            long defaultZeroId = ResolveDefaultZeroRateId(items);

            foreach (TaxRateItem item in items)
            {
                if (item == null)
                    continue;

                if (!string.IsNullOrWhiteSpace(item.Name))
                    map[NormalizeKey(item.Name)] = item.Id;

                // The stored fraction is turned into a percentage: 0.15 gives "15", and 0.075
                // gives "7.5", which normalizes to "75" and so matches a cell of "7.5" or "7.5%".
                map[NormalizeKey((item.Rate * 100m).ToString("0.##", CultureInfo.InvariantCulture))] = item.Id;
                map[NormalizeKey((item.Rate * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%")] = item.Id;

                // Every zero or negative rate gets these words, so with several such rates the
                // last one in the list owns them. Only "false" and "untaxed" are reassigned below.
                if (item.Rate <= 0m)
                {
                    AddTaxAlias(map, item.Id, "0");
                    AddTaxAlias(map, item.Id, "0%");
                    AddTaxAlias(map, item.Id, "zero");
                    AddTaxAlias(map, item.Id, "zero-rated");
                    AddTaxAlias(map, item.Id, "zerorated");
                    AddTaxAlias(map, item.Id, "none");
                    AddTaxAlias(map, item.Id, "no");
                    AddTaxAlias(map, item.Id, "non-taxable");
                    AddTaxAlias(map, item.Id, "nontaxable");
                }
            }

            // An id of 0 means no positive rate exists, and AddTaxAlias ignores such ids.
            if (defaultTaxableId > 0)
            {
                AddTaxAlias(map, defaultTaxableId, "1");
                AddTaxAlias(map, defaultTaxableId, "yes");
                AddTaxAlias(map, defaultTaxableId, "tax");
                AddTaxAlias(map, defaultTaxableId, "taxable");
                AddTaxAlias(map, defaultTaxableId, "vat");
            }

            if (defaultZeroId > 0)
            {
                AddTaxAlias(map, defaultZeroId, "false");
                AddTaxAlias(map, defaultZeroId, "untaxed");
            }

            return map;
        }

        private static void AddTaxAlias(Dictionary<string, long> map, long taxId, string alias)
        {
            string normalized = NormalizeKey(alias);
            if (string.IsNullOrWhiteSpace(normalized) || taxId <= 0)
                return;

            map[normalized] = taxId;
        }

        /// <summary>
        /// Chooses the first positive rate whose normalized name contains "vat". Failing that, the
        /// first rate within 0.0001 of 15 percent, then the first positive rate, then 0.
        /// </summary>
        private static long ResolveDefaultTaxableRateId(List<TaxRateItem> items)
        {
            TaxRateItem vatRate = items.FirstOrDefault(i => i != null && i.Rate > 0m && NormalizeKey(i.Name).Contains("vat"));
            if (vatRate != null)
                return vatRate.Id;

            TaxRateItem fifteen = items.FirstOrDefault(i => i != null && Math.Abs((i.Rate * 100m) - 15m) < 0.0001m);
            if (fifteen != null)
                return fifteen.Id;

            TaxRateItem nonZero = items.FirstOrDefault(i => i != null && i.Rate > 0m);
            return nonZero != null ? nonZero.Id : 0;
        }

        /// <summary>
        /// Chooses the first non-positive rate named "zero", "zero rated" or "non taxable" after
        /// normalizing. Failing that, the first non-positive rate, then 0.
        /// </summary>
        private static long ResolveDefaultZeroRateId(List<TaxRateItem> items)
        {
            TaxRateItem zeroRate = items.FirstOrDefault(i => i != null && i.Rate <= 0m && (NormalizeKey(i.Name) == "zero" || NormalizeKey(i.Name) == "zerorated" || NormalizeKey(i.Name) == "nontaxable"));
            if (zeroRate != null)
                return zeroRate.Id;

            TaxRateItem firstZero = items.FirstOrDefault(i => i != null && i.Rate <= 0m);
            return firstZero != null ? firstZero.Id : 0;
        }

        /// <summary>
        /// Blank text sets taxId to 0 and returns false. Otherwise the text is normalized, so "15
        /// %", "15%" and "15" resolve alike.
        /// </summary>
        private static bool TryResolveTaxRateId(Dictionary<string, long> taxes, string taxText, out long taxId)
        {
            taxId = 0;
            if (string.IsNullOrWhiteSpace(taxText))
                return false;

            return taxes.TryGetValue(NormalizeKey(taxText), out taxId);
        }

        private static long? ResolveTaxRateId(Dictionary<string, long> taxes, long? existingTaxRateId, string message)
        {
            if (existingTaxRateId.HasValue && existingTaxRateId.Value > 0)
                return existingTaxRateId;

            return null;
        }

        /// <summary>
        /// Returns a cached id when the name is known. Otherwise, when allowed, it inserts the
        /// category under the first active store by id and caches the new id for later rows. With
        /// no active store nothing is inserted, and the id check below throws.
        /// </summary>
        private static long ResolveCategoryId(MySqlConnection conn, Dictionary<string, long> categories, string categoryName, bool createMissingCategories)
        {
            string key = NormalizeKey(categoryName);
            long existingId;
            if (categories.TryGetValue(key, out existingId))
                return existingId;

            if (!createMissingCategories)
                throw new Exception("Category not found: " + categoryName);

            using (MySqlCommand cmd = new MySqlCommand(@"
INSERT INTO plu_groups (store_id, name, active)
SELECT id, @name, 1
FROM stores
WHERE active=1
ORDER BY id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@name", categoryName.Trim());
                cmd.ExecuteNonQuery();
                existingId = cmd.LastInsertedId;
            }

            if (existingId <= 0)
                throw new Exception("Unable to create category: " + categoryName);

            categories[key] = existingId;
            return existingId;
        }

        /// <summary>
        /// One data line: its file line number and its cells keyed by mapped header.
        /// </summary>
        private sealed class CsvRow
        {
            public int RowNumber { get; set; }
            public Dictionary<string, string> Values { get; set; }

            /// <summary>
            /// Returns "" rather than null for a missing key or map, so callers only test for
            /// blank.
            /// </summary>
            public string Get(string key)
            {
                string value;
                return Values != null && key != null && Values.TryGetValue(key, out value) ? value : "";
            }
        }
    }
}
