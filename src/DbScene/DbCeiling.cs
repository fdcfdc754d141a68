namespace DbScene
{
    /// <summary>
    /// A level's separate ceiling description. Only created by DbLevel.CreateCeiling, which nothing
    /// calls; it reads nothing and builds nothing.
    /// </summary>
    public class DbCeiling : DbBase
    {
        public DbCeiling(DbLevel dbParent)
            : base(dbParent)
        {
        }

        protected override int GetPreparationOrder()
        {
            return (int)PreparationOrder.DbCeiling;
        }
    }
}
