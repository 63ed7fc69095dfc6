/*
 * Reuses the updated modification's item handling, changing only Type to "created".
 */
namespace VelnoZa
{
	public class ModificationCreated : ModificationUpdated
	{
		public ModificationCreated(Item item)
			: base(item)
		{
		}

		public override string Type
		{
			get
			{
				return "created";
			}
		}
	}
}
