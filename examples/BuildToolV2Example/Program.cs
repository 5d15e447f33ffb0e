using System;
using BuildToolV2;

namespace BuildToolV2Example
{
    /// <summary>
    /// Prints one parent's settings, copies the same-named values into a second parent, prints
    /// that parent, then runs a command and prints its output.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: mono BuildToolV2Example.exe <config.xml> <from parent> <to parent> <command>");
                return 1;
            }
            XMLOperators xml = new XMLOperators();

            PrintParent(xml, args[1], args[0]);
            xml.WriteChildrenfromParentToParent(args[1], args[2], args[0]);
            PrintParent(xml, args[2], args[0]);

            Console.WriteLine("output of '" + args[3] + "':");
            Console.Write(new RunAsyncPattern().ExecuteCommandUsingCallback(args[3]));
            return 0;
        }

        static void PrintParent(XMLOperators xml, string parent, string xmlFile)
        {
            Console.WriteLine(parent + ":");
            foreach (ElementData child in xml.GetListOfChildrenAndDatafromParent(parent, xmlFile))
            {
                Console.WriteLine("  " + child.element + " = " + child.data);
            }
        }
    }
}
