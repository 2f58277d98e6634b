/*
 * Keeps two lazily built static lists: product codes read from the embedded Items.xml resource,
 * and the exportable unit items whose codes appear there. Each property fills its list on first
 * read. Building the exportable list reads CodesAll, so the codes are loaded first. VerifyCodes
 * checks the other direction and prints listed codes that UnitDataProvider does not know.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

using Misaro.Data;

namespace Misaro.G50.Data
{
    class G50DataProvider
    {
		private static List<string> _codesAll = null;
		private static List<IExportable> _g50Exportables = null;

        #region Public Properties

        public static List<string> CodesAll
        {
            get
            {
                if (_codesAll == null)
                {
                    LoadItems();
                }
                return _codesAll;
            }
        }

        public static List<IExportable> G50Exportables
        {
            get
            {
                if (_g50Exportables == null)
                {
                    AssignElements();
                }
                return _g50Exportables;
            }
        }

        #endregion

		private static void LoadItems()
		{
			if (_codesAll != null)
				return;

            _codesAll = new List<string>();
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops the parser from fetching external DTDs or entities named in
            // the resource.
            xmlDoc.XmlResolver = null;
            // If the resource is missing, the document stays empty and SelectNodes finds nothing,
            // so CodesAll ends up as an empty list rather than null. Item elements without a
            // productCode attribute are skipped.
            using (Stream stream = typeof(G50DataProvider).Assembly.GetManifestResourceStream("Misaro.G50.Data.Items.xml"))
                if (stream != null)
                    xmlDoc.Load(stream);
            var nodes = xmlDoc.SelectNodes("Items/Item");
            if (nodes != null)
                foreach (XmlNode node in nodes)
                    if (node.Attributes != null && node.Attributes["productCode"] != null)
                        _codesAll.Add(node.Attributes["productCode"].Value);
        }

        /// <summary>
        /// Because this is public, callers can fill the list early, and the guard makes repeat
        /// calls do nothing. An item is kept only if its code is non-empty and listed in CodesAll.
        /// The comparer drops later duplicates, so the first item in GetExportableItems order
        /// stays.
        /// </summary>
        public static void AssignElements()
        {
            if (_g50Exportables != null)
                return;

            _g50Exportables = new List<IExportable>();

            var exportables = UnitDataProvider.GetExportableItems<IExportable>();
            List<string> codes = CodesAll;
            foreach (IExportable exportable in exportables.Where(exp => (!String.IsNullOrEmpty(exp.ProductCode) && codes.Contains(exp.ProductCode))).Distinct(new ExportableEqualityComparer()))
                _g50Exportables.Add(exportable);
        }

        public static void VerifyCodes()
        {
            var notFoundCodes = CodesAll.Where(code => !UnitDataProvider.ProductCodeExists(code)).ToList();
            if (notFoundCodes.Any())
            {
                Console.WriteLine("## WARNING: Items in shop xml whitout counterpart in Units.xml! ##");
                Console.WriteLine("Items:");
                notFoundCodes.ForEach(c => Console.Write(c + " "));
            }
            else
                Console.WriteLine("Shop items xml check: OK");
        }
    }
}
