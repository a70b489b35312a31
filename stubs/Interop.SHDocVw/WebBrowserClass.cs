// Stand-in for Internet Explorer's browser object from tlbimp's interop of shdocvw, which can't be had
// here. It holds the one member the band calls, and writes what it was asked to open on standard output.
using System;

namespace SHDocVw
{
    public class WebBrowserClass
    {
        public virtual void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName,
                                      ref object PostData, ref object Headers)
        {
            Console.WriteLine($"Navigate2 {URL} {Headers}");
        }
    }
}
