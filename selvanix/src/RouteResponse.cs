using System;

namespace selvanix
{
    /// <summary>
    /// Qualified-parameter element whose name follows Slot1 of its MultiChannelSelector.
    /// </summary>
    internal sealed class RouteResponse : ElementContainer
    {
        /// <summary>
        /// Instantiate the response
        /// </summary>
        public RouteResponse()
        {
            base.Kind = EmberElementKind.QualifiedParameter;
            this.SetContents(new MultiChannelSelector(EmberElementType.EndOfContent));
            this.SetPath(new RelativeOidValue());
            this.SetParentPath(new RelativeOidValue());
            this.GetContents().ValueChanged += this.OnValueChanged;
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            // Events from any other sender type are ignored.
            if (!(sender is MultiChannelSelector)) 
                return;
            // Casts Slot1 to StringValue. If Slot1 is not a StringValue the cast yields null and
            // the call throws.
            this.SetName(((sender as MultiChannelSelector).Slot1 as StringValue).GetStringValue());
        }
    }
}
