/*
 * Runs a LanguageDetector form on a single-threaded apartment message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace LanguageChangeDetector
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new LanguageDetector());
        }
    }
}
