using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>
    /// Plain data holder. Unset fields default to 0 or null, so an error with Priority left unset
    /// gets 0.
    /// </summary>
    class ErrorDef
    {
        public int Line;                                            // Číslo radku v Muduli
        public string Module;                                       // Modul
        public string Description;                                  // Pojmenování chyby
        public int Priority;                                        // 0      = Jen popis, neprerušuj
                                                                    // Necislo = Chyba více modulů, zobraz 
    }
}
