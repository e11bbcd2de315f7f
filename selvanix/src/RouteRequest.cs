namespace selvanix
{
    /// <summary>
    /// Qualified-node request used for GetDirectory. Its name follows Slot1 of a ChannelSelector.
    /// </summary>
    internal sealed class RouteRequest : ElementContainer
    {
        /// <summary>
        /// Instantiate the request
        /// </summary>
        public RouteRequest()
        {
            base.Kind = EmberElementKind.QualifiedNode;
            base.SetContents(new ChannelSelector(EmberElementType.EndOfContent));
            base.SetPath(new RelativeOidValue());
            base.SetParentPath(new RelativeOidValue());
            (base.GetContents() as ChannelSelector).ValueChanged += new System.EventHandler(this.OnValueChanged);
        }

        /// <summary>
        /// Copies Slot1 of the ChannelSelector into the name. Slot1 must hold a StringValue, or the
        /// call throws.
        /// </summary>
        private void OnValueChanged(object sender, System.EventArgs e)
        {
            if (sender is ChannelSelector)
                this.SetName(((sender as ChannelSelector).Slot1 as StringValue).GetStringValue());
        }
    }
}
