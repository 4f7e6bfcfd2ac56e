namespace Meltalix.Shared.Data
{
    /// <summary>
    /// Audit columns that the storage hook fills on insert and update.
    /// </summary>
    public class BaseEntity
    {
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }
    }
}
