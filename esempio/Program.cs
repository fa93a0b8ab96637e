/*
 * Console entry point that checks a version URL and then downloads a file whether or not the check
 * succeeded. It maps the results to exit codes: 2 for a wrong argument count, 0 when both calls
 * return 1, and 1 otherwise.
 */
using System;
using AggiornaLib;

namespace Esempio
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("uso: esempio <url versione> <url file> <cartella> <nome file>");
                return 2;
            }

            string versione = "";
            // args[2] goes to both calls as their last argument, and DownloadUpdateTo also
            // receives it as its destination folder.
            int controllo = Aggiorna.CheckUpdate(args[0], ref versione, args[2]);
            if (controllo == 1)
            {
                Console.WriteLine("versione disponibile: " + versione);
            }
            else
            {
                Console.WriteLine("controllo aggiornamento fallito");
            }

            int scaricato = Aggiorna.DownloadUpdateTo(args[1], args[2], args[3], args[2]);
            if (scaricato == 1)
            {
                Console.WriteLine("file scaricato");
            }
            else
            {
                Console.WriteLine("download fallito");
            }

            return (controllo == 1 && scaricato == 1) ? 0 : 1;
        }
    }
}
