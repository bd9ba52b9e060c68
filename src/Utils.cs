/*
 * Holds process-wide static state: the version string, a settlement flag and the list of
 * configured printers described by the nested Printer class.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Melnelin.Local.Client;

namespace Melnelin.Local.Client
{
    public class Utils
    {
        public static string version = "1.0.0";
        public static bool isSettlement = false;

        public static List<Printer> printers = new List<Printer>();

        public class Printer
        {
            public string name;
            public bool isKitchen;
            public string branchId;
            public int type;
            public int printerNum;
        }
    }
}
