/*
 * A web part display name attribute whose constructor argument is a resource key. The key is
 * translated with the current UI culture on the first read of DisplayName.
 */
using System.Text;
using System.Web.UI.WebControls.WebParts;

namespace SharePoint.Jalvaza.Sandbox.Core
{
    public sealed class LocalizedWebDisplayNameAttribute : WebDisplayNameAttribute
    {
        bool _isLocalized = false;
        public LocalizedWebDisplayNameAttribute(string displayName) : base(displayName){ }

        public override string DisplayName
        {
            get
            {
                // The flag stops the translated name from being treated as a key on later reads.
                // The first translation is kept for this instance.
                if (!_isLocalized)
                {
                    DisplayNameValue = LocalResourceManager.Instance.GetString(base.DisplayName);
                    _isLocalized = true;
                }
                return base.DisplayName;
            }
        }
    }
}
