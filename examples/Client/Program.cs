// Plays the COM client's part: Client HOST PORT USER PASSWORD [SQL ...]
using System;
using KNmRDessBD;

class Program
{
    static void Main(string[] args)
    {
        using (var kNmRDess = new KNmRDess())
        {
            // Needs at least four arguments: host, port, user and password, in that order. Each
            // argument after them is run as its own SQL statement.
            kNmRDess.Set_Appserver(args[0], args[1]);
            object dataOut;
            string txtError;
            int resultado = kNmRDess.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out txtError);
            Console.WriteLine("ProgramLogin: " + resultado + " " + txtError);
            if (resultado != 0)
                return;

            for (int i = 4; i < args.Length; i++)
            {
                object filas;
                string error;
                resultado = kNmRDess.EjecutarSQL(new object[] { args[i] }, out filas, out error);
                Console.WriteLine("EjecutarSQL: " + resultado + " " + error);
                // When no rows come back, filas may be null, and the ?? turns that into an empty
                // array. Each row is expected to be an object[] of column values.
                foreach (object[] fila in (object[])filas ?? new object[0])
                    Console.WriteLine("  " + string.Join(" | ", fila));
            }
            Console.WriteLine("AS_GetProviderNames: " + kNmRDess.AS_GetProviderNames());
        }
    }
}
