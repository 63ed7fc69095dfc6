/*
 * A deleted modification holds only a luid string, not an item, and reports Type "deleted".
 */
namespace VelnoZa
{
	public class ModificationDeleted : Modification
	{
        protected string Luid;

		public ModificationDeleted(string luid)
		{
            Luid = luid;
		}

		public override string Type
		{
			get
			{
				return "deleted";
			}
		}
		public override string GetLuid()
		{
			return Luid;
		}
	}
}
