namespace selvanix
{
    /// <summary>
    /// Invocation carrier for matrix connect and disconnect. Value and default are relative-OID
    /// nodes so the path can be set on them before encoding.
    /// </summary>
    internal sealed class RootRequest : EmberElementContainer
    {
        /// <summary>
        /// Instantiate the request
        /// </summary>
        public RootRequest()
        {
            base.Kind = EmberElementKind.QualifiedMatrix;
            base.SetParameterNode(new EmberParameterNode(EmberElementType.EndOfContent));
            base.SetValueNode(new RelativeOidValue());
            base.SetDefaultNode(new RelativeOidValue());
        }
    }
}
