namespace Dravevik.Models
{
    /// <summary>
    /// Common base for models. It holds no state; DravevikModel derives from it.
    /// </summary>
    public class BaseModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BaseModel()
        { }
    }
}
