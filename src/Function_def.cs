/*
 * Plain record of a name, two text fields and a usage flag, all public and mutable.
 */
namespace LordeNo
{
	class Function_def
	{
		public bool Used = false;
		public string Name = "";
		public string Popis = "";
		public string Tagy = "";

	}
}
