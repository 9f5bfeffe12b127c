namespace JalteNix
{
    /// <summary>
    /// Items added, deleted and modified while refreshing a collection.
    /// </summary>
    public class ListChangeResult<T>
    {
        public T[] AddedItems;
        public T[] DeletedItems;
        public T[] ModifiedItems;
    }
}
