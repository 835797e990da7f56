/*
 * A web part description attribute whose constructor argument is a resource key. The key is
 * translated with the current UI culture on the first read of Description.
 */
using System.Text;
using System.Web.UI.WebControls.WebParts;

namespace SharePoint.Jalvaza.Sandbox.Core
{
    public sealed class LocalizedWebDescriptionAttribute : WebDescriptionAttribute
    {
        bool _isLocalized = false;
        
        public LocalizedWebDescriptionAttribute(string description) : base(description){}

        public override string Description
        {
            get
            {
                // The flag stops the translated text from being looked up again as a key. The
                // culture of the first read is kept for this attribute instance.
                if (!_isLocalized)
                {
                    DescriptionValue = LocalResourceManager.Instance.GetString(base.Description);
                    _isLocalized = true;
                }
                return base.Description;
            }
        }
    }
}
