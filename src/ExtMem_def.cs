namespace LordeNo
{
    /// <summary>
    /// Popis <see cref="Program.ExtMem"/> adresovaní
    /// </summary>
    public class ExtMem_def
    {
        /// <summary>
        /// Vrati objekt, ktory je klonom tohto objektu
        /// </summary>
        public ExtMem_def Clone() { return (ExtMem_def)MemberwiseClone(); }

        /// <summary> 
        /// Zone cislo, ak je &lt; 0, tak je invalid/ignore tento objekt
        /// </summary>
        public int Zone = -1;
        /// <summary> 
        /// area cislo 
        /// </summary>
        public int Area = -1;
        /// <summary> 
        /// RPG cislo
        /// </summary>
        public int RPG = -1;
        /// <summary> 
        /// Dlzka pametoveho bloku, -1 je invalid
        /// </summary>
        public int Len = -1;
        /// <summary>
        /// GID, User prize, player selectable attributes, Game dependency number, ..., -1 je invalid
        /// </summary>
        public int GID = -1;
    }
}
