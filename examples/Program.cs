using System;
using DALREVIO;

class Program
{
    static void Main()
    {
        // DALREVIO: SQL text for the provider, and a check digit.
        var dal = new DalreVioper { m_provider = DalreVioper.ProvidersEnum.DB_SQL };
        Console.WriteLine("SELECT * FROM Clientes WHERE Nombre = " + DalreVioper.getSqlStringFormat("O'Neil")
            + " AND Alta < " + dal.getSqDateTimeFormat(new DateTime(2024, 3, 5)));
        Console.WriteLine("Cuenta con digito: " + Mod11.AddCheckDigit("123"));
    }
}
