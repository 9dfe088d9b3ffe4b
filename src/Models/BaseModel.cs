namespace Dravevik.Models
{
    public class BaseModel
    {
        /// <summary>
        /// Default dosntructor
        /// </summary>
        public BaseModel()
        { }
    }
}
