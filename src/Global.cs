namespace Privevex.Noah.ActivityLogSQLite
{
    public static class Global
    {
        // The program's data folder under the common application data folder.
        public const string HIMSNoah = "Privevex/Noah";
    }
}
