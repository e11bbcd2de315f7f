/*
 * Builds BER-encoded byte frames from an element tree and decodes received frames back into one.
 * Encoding walks an ElementContainer tree recursively through EncodeChildren and the per-kind
 * encoders, which write indefinite-length containers back to back. WrapRoot then closes each
 * result inside a root element collection, and EncodeRoot, EncodeRootParameter and EncodeSetValue
 * prefix a nine-byte frame header. Decoding copies a frame body into the shared FrameState and
 * hands it, with the encoder, to BerCodec.DecodeAll. DecodeTag opens elements in the root
 * collection, and ApplyValue routes each decoded value to the element and reader most recently
 * opened. The value, element and FrameState classes are the plain data these steps read and fill.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace selvanix
{
    internal sealed partial class FrameState
    {
        /// <summary>
        /// Bytes of the current primitive value: ApplyValue decodes them as a relative OID, and
        /// ValueReader.DecodeValue decodes them as a boolean, integer, string or real.
        /// </summary>
        private byte[] buffer;

        private int offset;

        /// <summary>
        /// Body of the frame being decoded, stored by DecodeFrame after the header bytes are cut
        /// off.
        /// </summary>
        private byte[] data;

        private int position;

        private int dataIndex;

        private int fieldLength;

        private int outerLength;

        private int valueLength;

        private ReaderState state;

        /// <summary>
        /// Header of the current tag. The EmberEncoder handlers switch on its Encoding to choose
        /// which part of an element the following values fill.
        /// </summary>
        private Header reader;

        private EmberElementType mode;

        /// <summary>
        /// Read by ApplyValue: true sends a tag to the per-kind handlers, false treats it as a
        /// primitive value.
        /// </summary>
        private bool constructed;

        public byte[] GetBuffer()
        {
            return this.buffer;
        }

        public void SetBuffer(byte[] value)
        {
            this.buffer = value;
        }

        public int GetOffset()
        {
            return this.offset;
        }

        public void SetOffset(int value)
        {
            this.offset = value;
        }

        public byte[] GetData()
        {
            return this.data;
        }

        public void SetData(byte[] value)
        {
            this.data = value;
        }

        public int GetPosition()
        {
            return this.position;
        }

        public void SetPosition(int value)
        {
            this.position = value;
        }

        public int GetDataIndex()
        {
            return this.dataIndex;
        }

        public void SetDataIndex(int value)
        {
            this.dataIndex = value;
        }

        public int GetFieldLength()
        {
            return this.fieldLength;
        }

        public void SetFieldLength(int value)
        {
            this.fieldLength = value;
        }

        public int GetOuterLength()
        {
            return this.outerLength;
        }

        public void SetOuterLength(int value)
        {
            this.outerLength = value;
        }

        public int GetValueLength()
        {
            return this.valueLength;
        }

        public void SetValueLength(int value)
        {
            this.valueLength = value;
        }

        public ReaderState GetState()
        {
            return this.state;
        }

        public void SetState(ReaderState value)
        {
            this.state = value;
        }

        public Header GetReader()
        {
            return this.reader;
        }

        public void SetReader(Header value)
        {
            this.reader = value;
        }

        public EmberElementType GetMode()
        {
            return this.mode;
        }

        public void SetMode(EmberElementType value)
        {
            this.mode = value;
        }

        public bool IsConstructed()
        {
            return this.constructed;
        }

        public void SetConstructed(bool value)
        {
            this.constructed = value;
        }

        /// <summary>
        /// Clears position and field length for a new read. Offset, buffer and the constructed
        /// flag are kept.
        /// </summary>
        public void Reset(ReaderState value)
        {
            this.SetState(value);
            this.SetPosition(0);
            this.SetFieldLength(0);
        }
    }

    /// <summary>
    /// Plain holder for an invocation id, its integer arguments, a timeout and two enum values. The
    /// arguments array is stored by reference, not copied.
    /// </summary>
    internal sealed class InvocationRequest
    {
        private int invocationId;

        private int[] arguments;

        private int timeout;

        private CommandKind callback;

        private FlagKind errorHandler;

        public InvocationRequest()
        {
        }

        /// <summary>
        /// The timeout is not among the parameters, so it stays 0 until SetTimeout is called.
        /// </summary>
        public InvocationRequest(int invocationId, int[] arguments, CommandKind callback, FlagKind errorHandler)
        {
            this.SetInvocationId(invocationId);
            this.SetArguments(arguments);
            this.SetCallback(callback);
            this.SetErrorHandler(errorHandler);
        }

        public int GetInvocationId()
        {
            return this.invocationId;
        }

        public void SetInvocationId(int value)
        {
            this.invocationId = value;
        }

        public int[] GetArguments()
        {
            return this.arguments;
        }

        public void SetArguments(int[] value)
        {
            this.arguments = value;
        }

        public int GetTimeout()
        {
            return this.timeout;
        }

        public void SetTimeout(int value)
        {
            this.timeout = value;
        }

        public CommandKind GetCallback()
        {
            return this.callback;
        }

        public void SetCallback(CommandKind value)
        {
            this.callback = value;
        }

        public FlagKind GetErrorHandler()
        {
            return this.errorHandler;
        }

        public void SetErrorHandler(FlagKind value)
        {
            this.errorHandler = value;
        }
    }

    /// <summary>
    /// Base of the value types. Its type tag tells a consumer which subclass to cast to, and the
    /// default, EndOfContent, marks a value that holds nothing yet.
    /// </summary>
    internal class TypedValue
    {
        private EmberElementType valueType;

        public TypedValue()
        {
            this.SetValueType(EmberElementType.EndOfContent);
        }

        public EmberElementType GetValueType()
        {
            return this.valueType;
        }

        public void SetValueType(EmberElementType value)
        {
            valueType = value;
        }

    }

    internal sealed class BooleanValue : TypedValue
    {
        private bool booleanValue;

        public BooleanValue()
        {
            base.SetValueType(EmberElementType.Boolean);
        }

        public BooleanValue(bool value)
        {
            base.SetValueType(EmberElementType.Boolean);
            this.SetBooleanValue(value);
        }

        public bool GetBooleanValue()
        {
            return this.booleanValue;
        }

        public void SetBooleanValue(bool value)
        {
            booleanValue = value;
        }
    }

    internal sealed class IntegerValue : TypedValue
    {
        private int integerValue;

        public IntegerValue()
        {
            base.SetValueType(EmberElementType.Integer);
        }

        public IntegerValue(int value)
        {
            base.SetValueType(EmberElementType.Integer);
            this.SetIntegerValue(value);
        }

        public int GetIntegerValue()
        {
            return this.integerValue;
        }

        public void SetIntegerValue(int value)
        {
            integerValue = value;
        }
    }

    /// <summary>
    /// The type stays EndOfContent even when an OID is given. ApplyValue relies on this to spot an
    /// element whose path has not been decoded yet, and sets the type to RelativeOid once it has
    /// been.
    /// </summary>
    internal sealed class RelativeOidValue : TypedValue
    {
        private int[] oidValue;

        public RelativeOidValue()
        {
            base.SetValueType(EmberElementType.EndOfContent);
        }

        public RelativeOidValue(int[] value)
        {
            base.SetValueType(EmberElementType.EndOfContent);
            this.SetOidValue(value);
        }

        public int[] GetOidValue()
        {
            return this.oidValue;
        }

        public void SetOidValue(int[] value)
        {
            oidValue = value;
        }
    }

    internal sealed class RealValue : TypedValue
    {
        private float realValue;

        public RealValue()
        {
            base.SetValueType(EmberElementType.Real);
        }

        /// <summary>
        /// The int is widened to float, so values beyond 2^24 can round: 16777217 becomes 16777216.
        /// </summary>
        public RealValue(int value)
        {
            base.SetValueType(EmberElementType.Real);
            this.SetRealValue((float)value);
        }

        public float GetRealValue()
        {
            return this.realValue;
        }

        public void SetRealValue(float value)
        {
            realValue = value;
        }
    }

    internal sealed class StringValue : TypedValue
    {
        private string stringValue;

        public StringValue()
        {
            base.SetValueType(EmberElementType.UTF8String);
        }

        public StringValue(string value)
        {
            base.SetValueType(EmberElementType.UTF8String);
            this.SetStringValue(value);
        }

        public string GetStringValue()
        {
            return this.stringValue;
        }

        public void SetStringValue(string value)
        {
            stringValue = value;
        }
    }

    /// <summary>
    /// One instance keeps decoding state between calls (root collection, current element, active
    /// readers) and a closeCollections flag between encode calls. Every encode and decode call
    /// changes that state.
    /// </summary>
    internal sealed class EmberEncoder
    {
        /// <summary>
        /// Picks one bit of the fifth header byte: when 0 the byte is 0x80 | 64, which is 0xC0,
        /// otherwise it is 64, which is 0x40.
        /// </summary>
        private static int tagMode;

        /// <summary>
        /// Static, so invocation ids keep counting across all EmberEncoder instances. EncodeCommand
        /// pre-increments it, which makes the first id 1.
        /// </summary>
        private static int invocationCount;

        /// <summary>
        /// Nine-byte frame prefix built once in the constructor from tagMode. EncodeSetValue
        /// prepends it, while EncodeRoot and EncodeRootParameter build the same bytes again on each
        /// call.
        /// </summary>
        private byte[] frameHeader;

        private static readonly byte[] emptyFrame;

        private static readonly byte[] endFrame;

        /// <summary>
        /// Set by the qualified encoders and by EncodeSetValue. The next WrapRoot reads and clears
        /// it, and emits two extra end markers when it was set.
        /// </summary>
        private bool closeCollections;

        /// <summary>
        /// Replaced each time DecodeTag sees a RootElementCollection. DecodeTag's node, matrix and
        /// parameter cases add to it, so it must already exist when they run.
        /// </summary>
        private RootCollection rootCollection;

        private FrameState frameState;

        /// <summary>
        /// Active reader for parameter contents. HandleParameterElement selects it on a
        /// Boolean-encoded tag and feeds it the values that follow.
        /// </summary>
        private ParameterContents multiSelector;

        /// <summary>
        /// Active reader inside a matrix element. HandleMatrixElement replaces it, and DecodeTag
        /// clears it when a new matrix opens.
        /// </summary>
        private EmberNode currentNode;

        /// <summary>
        /// Active reader for node or function contents. HandleNodeElement chooses it, and DecodeTag
        /// clears it when a node, function or parameter opens.
        /// </summary>
        private NodeContents currentChannel;

        /// <summary>
        /// Element that ApplyValue routes values into, as set by the latest DecodeTag.
        /// </summary>
        private Element currentElement;

        public EmberEncoder()
        {
            this.frameState = new FrameState();
            this.frameHeader = new byte[] { 0, 14, 0, 1, (byte)((tagMode == 0 ? 0x80 : 0) | 64), 1, 2, 10, 2 };
        }

        public static byte[] GetEmptyFrame()
        {
            return emptyFrame;
        }

        public static byte[] GetEndFrame()
        {
            return endFrame;
        }

        public TypedValue FindNodeByPath(int[] path)
        {
            // Every root child is cast to Element to read its path. The first match whose value
            // node is a ParameterContents returns Slot3. Returns null when no child matches,
            // and for a frame without a root collection, such as a keep-alive.
            if (this.rootCollection == null)
                return null;
            foreach (ElementContainer container in this.rootCollection.Root.Children)
            {
                // SequenceEqual needs the same length and order, so the path {1,2} does not match
                // a child at {1,2,0}.
                if (!container.GetPath().GetOidValue().SequenceEqual(path))
                {
                    continue;
                }

                // A matching child with other contents does not end the loop, so a later child
                // with the same path can still be returned.
                if (container.GetContents() != null && container.GetContents() is ParameterContents)
                {
                    return (container.GetContents() as ParameterContents).Slot3;
                }
            }

            return null;
        }

        /// <summary>
        /// Relies on the header being exactly nine bytes: the frame length is body + 9, so a
        /// 20-byte body gives a 29-byte frame with the body starting at index 9.
        /// </summary>
        public byte[] EncodeRoot(RootCollection collection)
        {
            byte[] header = new byte[] { 0, 14, 0, 1, (byte)((tagMode == 0 ? 0x80 : 0) | 64), 1, 2, 10, 2 };
            byte[] body = this.EncodeContainer(collection.Root);
            byte[] frame = new byte[body.Length + 9];
            Array.Copy(header, frame, header.Length);
            Array.Copy(body, 0, frame, header.Length, body.Length);
            return frame;
        }

        /// <summary>
        /// The children go inside one root collection. How many end markers follow depends on
        /// closeCollections as the child encoders left it.
        /// </summary>
        internal byte[] EncodeContainer(ElementContainer container)
        {
            byte[] children = this.EncodeChildren(container);
            return this.WrapRoot(children);
        }

        /// <summary>
        /// Same framing as EncodeRoot, but the body comes from the root's parameter instead of its
        /// children.
        /// </summary>
        public byte[] EncodeRootParameter(RootCollection collection)
        {
            byte[] header = new byte[] { 0, 14, 0, 1, (byte)((tagMode == 0 ? 0x80 : 0) | 64), 1, 2, 10, 2 };
            byte[] body = this.EncodeContainerParameter(collection.Root);
            byte[] frame = new byte[body.Length + 9];
            Array.Copy(header, frame, header.Length);
            Array.Copy(body, 0, frame, header.Length, body.Length);
            return frame;
        }

        /// <summary>
        /// An empty container gives an empty array. Children are joined in list order, and the
        /// result array is rebuilt for each one. Qualified children call back into this method for
        /// their own children. The foreach casts each child to ElementContainer, so a child of
        /// another Element type throws InvalidCastException.
        /// </summary>
        private byte[] EncodeChildren(ElementContainer container)
        {
            byte[] result = new byte[] { };
            byte[] encoded;
            foreach (ElementContainer child in container.Children)
            {
                EmberElementKind kind = child.Kind;
                switch (kind)
                {
                    case EmberElementKind.Command:
                        encoded = this.EncodeCommand((child as InvocationElement).Invocation);
                        break;
                    case EmberElementKind.QualifiedNode:
                    case EmberElementKind.QualifiedFunction:
                        encoded = this.EncodeQualifiedNode(child as QualifiedNodeElement);
                        break;
                    case EmberElementKind.QualifiedParameter:
                        encoded = this.EncodeQualifiedParameter(child as QualifiedParameterElement);
                        break;
                    default:
                        // Only Command, QualifiedNode, QualifiedFunction and QualifiedParameter
                        // children can be encoded. Any other kind aborts the whole encode.
                        throw new NotImplementedException("Unahandled Glow Type");
                }

                int length = result.Length + encoded.Length;
                byte[] combined = new byte[length];
                Array.Copy(result, combined, result.Length);
                Array.Copy(encoded, 0, combined, result.Length, encoded.Length);
                result = combined;
            }

            return result;
        }

        /// <summary>
        /// The children are encoded before the element's own tags but appended after them. They sit
        /// inside the element's indefinite container, after its path and inside its indefinite
        /// child collection. Neither container is closed here; the matching end markers come from
        /// WrapRoot through closeCollections.
        /// </summary>
        internal byte[] EncodeQualifiedNode(QualifiedNodeElement request)
        {
            this.closeCollections = true;
            byte[] children = this.EncodeChildren(request);
            Header header = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };

            List<byte> result = new List<byte>();
            // A function element is written with the QualifiedFunction tag, and every other kind
            // with QualifiedNode.
            result.AddRange(BerCodec.EncodeIndefinite(header, request.Kind == EmberElementKind.QualifiedFunction ? EmberElementType.QualifiedFunction : EmberElementType.QualifiedNode));
            result.AddRange(BerCodec.EncodeRelativeOid(header, request.GetPath().GetOidValue()));
            result.AddRange(BerCodec.EncodeIndefinite(new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Integer
            }, EmberElementType.ElementCollection));

            result.AddRange(children);
            return result.ToArray();
        }

        internal byte[] EncodeContainerParameter(ElementContainer container)
        {
            byte[] parameter = this.EncodeParameter(container.GetParameter());
            return this.WrapRoot(parameter);
        }

        /// <summary>
        /// Writes a QualifiedMatrix opening, the parameter's path, a sequence tag, then the
        /// parameter's root node as a Connection element. The opened container is left for WrapRoot
        /// to close.
        /// </summary>
        internal byte[] EncodeParameter(EmberElementContainer parameter)
        {
            this.closeCollections = true;
            Header header = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };

            List<byte> result = new List<byte>();
            result.AddRange(BerCodec.EncodeIndefinite(header, EmberElementType.QualifiedMatrix));
            result.AddRange(BerCodec.EncodeRelativeOid(header, parameter.GetPath().GetOidValue()));
            result.AddRange(BerCodec.EncodeSequenceTag(new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Null
            }));

            result.AddRange(BerCodec.EncodeElement(header, EmberElementType.Connection, parameter.GetRootNode()));
            return result.ToArray();
        }

        /// <summary>
        /// Places the EncodeParameter bytes after a QualifiedNode opening with the same path and a
        /// sequence tag. Both setters of closeCollections run, so WrapRoot adds the extra markers
        /// once.
        /// </summary>
        internal byte[] EncodeQualifiedMatrix(QualifiedMatrixElement request)
        {
            this.closeCollections = true;
            byte[] parameter = this.EncodeParameter(request);
            Header header = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };

            List<byte> result = new List<byte>();
            result.AddRange(BerCodec.EncodeIndefinite(header, EmberElementType.QualifiedNode));
            result.AddRange(BerCodec.EncodeRelativeOid(header, request.GetPath().GetOidValue()));
            result.AddRange(BerCodec.EncodeSequenceTag(new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Null
            }));

            result.AddRange(parameter);
            return result.ToArray();
        }

        /// <summary>
        /// Worked case: if only EncodeCommand ran, one end marker closes the root. After any
        /// qualified encoder, three markers are written and the flag is cleared, so the next wrap
        /// writes one again.
        /// </summary>
        internal byte[] WrapRoot(byte[] data)
        {
            Header header = new Header
            {
                Context = BerTagClass.Application,
                Encoding = EmberElementType.EndOfContent
            };

            List<byte> result = new List<byte>();
            result.AddRange(BerCodec.EncodeIndefinite(header, EmberElementType.RootElementCollection));
            result.AddRange(data);
            result.AddRange(BerCodec.GetEndMarker());
            if (this.closeCollections)
            {
                this.closeCollections = false;
                result.AddRange(BerCodec.GetEndMarker());
                result.AddRange(BerCodec.GetEndMarker());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Layout: a Command opening and the command number. For Invoke, an invocation with a fresh
        /// id and empty arguments follows, closed by two end markers. One last end marker closes
        /// the command.
        /// </summary>
        internal byte[] EncodeCommand(InvocationElement.CommandType command)
        {
            byte[] number = this.EncodeCommandNumber((int)command);
            Header header = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };

            List<byte> result = new List<byte>();
            result.AddRange(BerCodec.EncodeIndefinite(header, EmberElementType.Command));
            result.AddRange(number);
            if (command == InvocationElement.CommandType.Invoke)
            {
                // The invocation, [2], carries a new id and an empty argument tuple, [1].
                result.AddRange(BerCodec.EncodeIndefinite(new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Integer }, EmberElementType.Invocation));
                result.AddRange(BerCodec.EncodeInteger(header, ++invocationCount));
                result.AddRange(BerCodec.EncodeSequenceTag(new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Boolean }));
                result.AddRange(BerCodec.GetEndMarker());
                result.AddRange(BerCodec.GetEndMarker());
            }
            result.AddRange(BerCodec.GetEndMarker());
            return result.ToArray();
        }

        /// <summary>
        /// Writes a definite-length context container holding one integer. The outer length, size +
        /// 2, counts one byte each for the inner tag and the inner length, so with size 1 it is 3.
        /// </summary>
        internal byte[] EncodeCommandNumber(int number)
        {
            int size = BerCodec.CountLengthBytes(number);
            Header outerHeader = new Header
            {
                Context = BerTagClass.ContextSpecific
            };

            byte[] outerTag = BerCodec.EncodeTagHeader(outerHeader, true);
            byte[] outerLength = BerCodec.EncodeLength(size + 2);
            byte[] innerTag = BerCodec.EncodeTagHeader(new Header
            {
                Encoding = EmberElementType.Integer
            }, false);

            byte[] innerLength = BerCodec.EncodeLength(size);
            byte[] value = BerCodec.EncodeIntFixed(number, size);
            // The result length is the sum of the five parts, which are then copied back to back
            // in order.
            byte[] result = new byte[outerTag.Length + outerLength.Length + innerTag.Length + innerLength.Length + value.Length];
            Array.Copy(outerTag, result, outerTag.Length);
            Array.Copy(outerLength, 0, result, outerTag.Length, outerLength.Length);
            Array.Copy(innerTag, 0, result, outerTag.Length + outerLength.Length, innerTag.Length);
            Array.Copy(innerLength, 0, result, outerTag.Length + outerLength.Length + innerTag.Length, innerLength.Length);
            Array.Copy(value, 0, result, outerTag.Length + outerLength.Length + innerTag.Length + innerLength.Length, value.Length);
            return result;
        }

        /// <summary>
        /// Builds a whole frame that sets one parameter: a QualifiedParameter opening, the path, a
        /// Set container and the value written under valueHeader. Because closeCollections is set
        /// here, WrapRoot's three end markers close the root, the parameter and the Set, in that
        /// order.
        /// </summary>
        internal byte[] EncodeSetValue(int[] path, Header valueHeader, TypedValue value)
        {
            this.closeCollections = true;
            Header header = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };

            List<byte> result = new List<byte>();
            result.AddRange(BerCodec.EncodeIndefinite(header, EmberElementType.QualifiedParameter));
            result.AddRange(BerCodec.EncodeRelativeOid(header, path));
            result.AddRange(BerCodec.EncodeIndefinite(new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Boolean
            }, EmberElementType.Set));

            // A value still typed EndOfContent encodes as an empty set. Types other than Boolean,
            // Integer, UTF8String and Real are also silently omitted.
            if (value.GetValueType() != EmberElementType.EndOfContent)
            {
                switch (value.GetValueType())
                {
                    case EmberElementType.Boolean:
                        result.AddRange(BerCodec.EncodeBoolean(valueHeader, (value as BooleanValue).GetBooleanValue()));
                        break;
                    case EmberElementType.Integer:
                        result.AddRange(BerCodec.EncodeIntegerTagged(valueHeader, (value as IntegerValue).GetIntegerValue()));
                        break;
                    case EmberElementType.UTF8String:
                        result.AddRange(BerCodec.EncodeUtf8String(valueHeader, (value as StringValue).GetStringValue()));
                        break;
                    case EmberElementType.Real:
                        result.AddRange(BerCodec.EncodeReal(valueHeader, (value as RealValue).GetRealValue()));
                        break;
                }
            }

            // Unlike EncodeRoot, the prefix comes from the frameHeader field, which was fixed when
            // this encoder was constructed.
            byte[] wrapped = this.WrapRoot(result.ToArray());
            byte[] frame = new byte[wrapped.Length + 9];
            Array.Copy(this.frameHeader, frame, this.frameHeader.Length);
            Array.Copy(wrapped, 0, frame, this.frameHeader.Length, wrapped.Length);
            return frame;
        }

        /// <summary>
        /// Same layout as EncodeQualifiedNode but with the QualifiedParameter tag, so a parameter's
        /// child elements are written inside its own collection.
        /// </summary>
        internal byte[] EncodeQualifiedParameter(QualifiedParameterElement response)
        {
            this.closeCollections = true;
            byte[] children = this.EncodeChildren(response);
            Header header = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };

            List<byte> result = new List<byte>();
            result.AddRange(BerCodec.EncodeIndefinite(header, EmberElementType.QualifiedParameter));
            result.AddRange(BerCodec.EncodeRelativeOid(header, response.GetPath().GetOidValue()));
            result.AddRange(BerCodec.EncodeIndefinite(new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Integer
            }, EmberElementType.ElementCollection));

            result.AddRange(children);
            return result.ToArray();
        }

        internal byte[] EncodeQualified(QualifiedElement element)
        {
            byte[] parameter = this.EncodeParameter(element.GetParameter());
            return this.WrapRoot(parameter);
        }

        /// <summary>
        /// Returns the root built by the last decoded RootElementCollection, or null before any has
        /// been decoded.
        /// </summary>
        public RootCollection GetRootElement()
        {
            return this.rootCollection;
        }

        /// <summary>
        /// A null frame or one shorter than nine bytes is ignored. Only a third byte of 0 is
        /// decoded; 1, 2 and any other value do nothing, so the previous root and readers stay in
        /// place.
        /// </summary>
        public void DecodeFrame(byte[] data)
        {
            if (data == null || data.Length < 9)
            {
                return;
            }

            switch (data[2])
            {
                case 0:
                    // The seventh byte adds to a base of seven: data[6] = 2 gives 9, so the body
                    // starts at index 9. A total under 9 or past the end of the frame drops it.
                    int headerLength = 7 + data[6];
                    if (headerLength < 9 || headerLength > data.Length)
                    {
                        break;
                    }

                    byte[] header = new byte[headerLength];
                    // The body after the header is what gets decoded. It is stored as the
                    // FrameState's data and handed to BerCodec.
                    this.frameState.SetData(new byte[data.Length - headerLength]);
                    Array.Copy(data, headerLength, this.frameState.GetData(), 0, this.frameState.GetData().Length);
                    header[0] = data[0];
                    header[1] = data[1];
                    header[2] = data[2];
                    header[3] = data[3];
                    header[4] = data[4];
                    header[5] = data[5];
                    header[6] = data[6];
                    header[7] = data[7];
                    header[8] = data[8];
                    // frameState is passed by ref, so BerCodec can replace the instance this
                    // encoder holds. The encoder itself is passed along as well.
                    BerCodec.DecodeAll(this.frameState.GetData(), ref this.frameState, this);
                    break;
                case 1:
                case 2:
                    break;
            }
        }

        public void ApplyValue(EmberElementType tag, bool constructed)
        {
            // Decoded values are routed by the element most recently opened by DecodeTag.
            // Constructed values go to the per-kind handlers. Otherwise the first RelativeOid fixes the
            // element's path, and later values go to the active child reader.
            if (this.currentElement is QualifiedMatrixElement)
            {
                if (this.frameState.IsConstructed())
                {
                    this.HandleMatrixElement(tag);
                }
                else
                {
                    // Before the path is set, only a RelativeOid is kept and other primitives are
                    // dropped. After that, every primitive goes to currentNode.
                    if (this.currentElement.GetPath().GetValueType() != EmberElementType.EndOfContent)
                    {
                        this.currentNode.ProcessMessage(this.frameState);
                    }
                    else if (tag == EmberElementType.RelativeOid)
                    {
                        this.currentElement.GetPath().SetValueType(EmberElementType.RelativeOid);
                        // The decoded path is stored as both the path and the parent path. The
                        // handlers later overwrite the parent path with the path's parent.
                        this.currentElement.GetPath().SetOidValue(BerCodec.DecodeRelativeOid(this.frameState.GetBuffer()));
                        (this.currentElement as QualifiedMatrixElement).GetParentPath().SetOidValue(BerCodec.DecodeRelativeOid(this.frameState.GetBuffer()));
                    }
                }
            }
            else if (this.currentElement is ElementContainer)
            {
                // An ElementContainer of any other kind leaves the switch without effect.
                EmberElementKind kind = (this.currentElement as ElementContainer).Kind;
                switch (kind)
                {
                    case EmberElementKind.QualifiedParameter:
                        if (this.frameState.IsConstructed())
                        {
                            this.HandleParameterElement(tag);
                        }
                        else
                        {
                            if (this.currentElement.GetPath().GetValueType() != EmberElementType.EndOfContent)
                            {
                                this.multiSelector.ProcessMessage(this.frameState);
                            }
                            else if (tag == EmberElementType.RelativeOid)
                            {
                                this.currentElement.GetPath().SetValueType(EmberElementType.RelativeOid);
                                this.currentElement.GetPath().SetOidValue(BerCodec.DecodeRelativeOid(this.frameState.GetBuffer()));
                                (this.currentElement as QualifiedParameterElement).GetParentPath().SetOidValue(BerCodec.DecodeRelativeOid(this.frameState.GetBuffer()));
                            }
                        }

                        break;
                    case EmberElementKind.QualifiedNode:
                    case EmberElementKind.QualifiedFunction:
                        if (this.frameState.IsConstructed())
                        {
                            this.HandleNodeElement(this.currentElement.Kind, tag);
                        }
                        else
                        {
                            if (this.currentElement.GetPath().GetValueType() != EmberElementType.EndOfContent)
                            {
                                this.currentChannel.ProcessMessage(this.frameState);
                            }
                            else if (tag == EmberElementType.RelativeOid)
                            {
                                this.currentElement.GetPath().SetValueType(EmberElementType.RelativeOid);
                                this.currentElement.GetPath().SetOidValue(BerCodec.DecodeRelativeOid(this.frameState.GetBuffer()));
                                (this.currentElement as QualifiedNodeElement).GetParentPath().SetOidValue(BerCodec.DecodeRelativeOid(this.frameState.GetBuffer()));
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// The path {1,2,3} gives the parent {1,2}, which replaces the full path copy ApplyValue
        /// stored. The path needs at least one component.
        /// </summary>
        private void HandleNodeElement(EmberElementKind kind, EmberElementType tag)
        {
            int[] path = this.currentElement.GetPath().GetOidValue();
            int[] parentPath = new int[path.Length - 1];
            Array.Copy(path, 0, parentPath, 0, path.Length - 1);
            (this.currentElement as QualifiedNodeElement).GetParentPath().SetOidValue(parentPath);
            // Boolean, EndOfContent and Integer deactivate the current channel. EndOfContent and
            // Integer then still reach that channel through the default branch below.
            if (this.frameState.GetReader().Encoding == EmberElementType.Boolean || this.frameState.GetReader().Encoding == EmberElementType.EndOfContent || this.frameState.GetReader().Encoding == EmberElementType.Integer)
            {
                if (this.currentChannel != null)
                {
                    this.currentChannel.SetIsActive(false);
                }
            }

            switch (this.frameState.GetReader().Encoding)
            {
                // A Boolean-encoded context tag selects the element's own contents as the active
                // channel. Any other encoding feeds the current channel, if there is one.
                case EmberElementType.Boolean:
                    (this.currentElement as QualifiedNodeElement).GetContents().SetElementType(tag);
                    this.currentChannel = (NodeContents)(this.currentElement as QualifiedNodeElement).GetContents();
                    break;
                default:
                    if (this.currentChannel != null)
                    {
                        this.currentChannel.ProcessMessage(tag, this.frameState);
                    }

                    break;
            }
        }

        /// <summary>
        /// The parent path is recomputed on every constructed tag, the same way as in
        /// HandleNodeElement.
        /// </summary>
        private void HandleMatrixElement(EmberElementType tag)
        {
            int[] path = this.currentElement.GetPath().GetOidValue();
            int[] parentPath = new int[path.Length - 1];
            Array.Copy(path, 0, parentPath, 0, path.Length - 1);
            (this.currentElement as QualifiedMatrixElement).GetParentPath().SetOidValue(parentPath);
            // Each of the five encodings listed here opens a reader in the switch below, so the
            // previous reader is deactivated first.
            if (this.frameState.GetReader().Encoding == EmberElementType.Boolean || this.frameState.GetReader().Encoding == EmberElementType.BitString || this.frameState.GetReader().Encoding == EmberElementType.OctetString || this.frameState.GetReader().Encoding == EmberElementType.EndOfContent || this.frameState.GetReader().Encoding == EmberElementType.Null)
            {
                if (this.currentNode != null)
                {
                    this.currentNode.SetIsActive(false);
                }
            }

            switch (this.frameState.GetReader().Encoding)
            {
                case EmberElementType.Boolean:
                    (this.currentElement as QualifiedMatrixElement).GetParameterNode().SetElementType(tag);
                    this.currentNode = (this.currentElement as QualifiedMatrixElement).GetParameterNode();
                    break;
                // BitString, OctetString, Null and EndOfContent build a fresh collector on each
                // such tag, replacing any the element already had. Boolean reuses the element's
                // parameter node instead.
                case EmberElementType.BitString:
                    (this.currentElement as QualifiedMatrixElement).SetQualifiedNode(new ValueCollector(tag));
                    this.currentNode = (this.currentElement as QualifiedMatrixElement).GetQualifiedNode();
                    break;
                case EmberElementType.OctetString:
                    (this.currentElement as QualifiedMatrixElement).SetMatrixNode(new LabelCollector(tag));
                    this.currentNode = (this.currentElement as QualifiedMatrixElement).GetMatrixNode();
                    break;
                case EmberElementType.Null:
                    (this.currentElement as QualifiedMatrixElement).SetSequenceNode(new EmberSequenceNode(tag));
                    this.currentNode = (this.currentElement as QualifiedMatrixElement).GetSequenceNode();
                    break;
                case EmberElementType.EndOfContent:
                    (this.currentElement as QualifiedMatrixElement).SetInvocationNode(new UnsupportedNode(tag));
                    this.currentNode = (this.currentElement as QualifiedMatrixElement).GetInvocationNode();
                    break;
                default:
                    if (this.currentNode != null)
                    {
                        this.currentNode.ProcessMessage(tag, this.frameState);
                    }

                    break;
            }
        }

        private void HandleParameterElement(EmberElementType tag)
        {
            // The parent path is trimmed the same way as in the node and matrix handlers.
            int[] path = this.currentElement.GetPath().GetOidValue();
            int[] parentPath = new int[path.Length - 1];
            Array.Copy(path, 0, parentPath, 0, path.Length - 1);
            (this.currentElement as QualifiedParameterElement).GetParentPath().SetOidValue(parentPath);
            // Only Boolean opens new contents here. All other encodings go to the existing
            // contents.
            if (this.frameState.GetReader().Encoding == EmberElementType.Boolean)
            {
                if (this.multiSelector != null)
                {
                    this.multiSelector.SetIsActive(false);
                }
            }

            switch (this.frameState.GetReader().Encoding)
            {
                case EmberElementType.Boolean:
                    (this.currentElement as QualifiedParameterElement).GetContents().SetElementType(tag);
                    this.multiSelector = (ParameterContents)(this.currentElement as QualifiedParameterElement).GetContents();
                    break;
                default:
                    if (this.multiSelector != null)
                    {
                        this.multiSelector.ProcessMessage(tag, this.frameState);
                    }

                    break;
            }
        }

        /// <summary>
        /// The kind is the low eight bits of the tag, so a tag with higher bits set, such as 0x10A,
        /// is handled as kind 0x0A.
        /// </summary>
        public void DecodeTag(EmberElementType tag)
        {
            if (tag == EmberElementType.EndOfContent)
            {
                return;
            }

            EmberElementKind kind = (EmberElementKind)(((int)tag) & 255);
            switch (kind)
            {
                case EmberElementKind.StreamDescription:
                case EmberElementKind.Matrix:
                case EmberElementKind.Target:
                case EmberElementKind.Source:
                case EmberElementKind.Connection:
                case EmberElementKind.Label:
                    break;
                case EmberElementKind.RootElementCollection:
                    // A new root discards the previous tree, so FindNodeByPath and GetRootElement
                    // see only the elements decoded since then.
                    this.rootCollection = new RootCollection();
                    string message = "RootElementCollection";
                    Console.WriteLine(message);
                    break;
                case EmberElementKind.QualifiedNode:
                case EmberElementKind.QualifiedFunction:
                    // The channel reader is reset so that values for the new element are not fed
                    // to the previous one. A function is read as a node of its own kind.
                    this.currentChannel = null;
                    this.currentElement = new QualifiedNodeElement { Kind = kind };
                    // Every node is added directly to the root's children, not nested under an
                    // earlier node, so the tree stays flat.
                    this.rootCollection.Root.Children.Add(this.currentElement);
                    break;
                case EmberElementKind.QualifiedMatrix:
                    this.currentNode = null;
                    // A matrix is held as the root's single parameter, so a second matrix replaces
                    // the first.
                    this.rootCollection.Root.SetParameter(new QualifiedMatrixElement());
                    this.currentElement = (this.rootCollection.Root.GetParameter() as QualifiedMatrixElement);
                    break;
                case EmberElementKind.QualifiedParameter:
                    this.currentChannel = null;
                    this.rootCollection.Root.Children.Add(new QualifiedParameterElement());
                    this.currentElement = this.rootCollection.Root.Children.Last() as QualifiedParameterElement;
                    break;
                // Any other kind (a function's tuple items, an invocation result, ...) is
                // an element this decoder does not read: its fields go to an empty element rather
                // than the last one.
                default:
                    this.currentElement = new UnreadElement();
                    break;
            }
        }
    }

    /// <summary>
    /// Base of the tree elements. Kind chooses the encoder in EncodeChildren and the handler in
    /// ApplyValue, and Children holds nested elements.
    /// </summary>
    internal abstract class Element
    {
        public EmberElementKind Kind;

        private RelativeOidValue path;

        /// <summary>
        /// Set by the decode handlers to the path without its last component.
        /// </summary>
        private RelativeOidValue parentPath;

        private EmberElementContainer parameter;

        private string name;

        public List<Element> Children = new List<Element>();

        protected Element()
        {
        }

        public RelativeOidValue GetPath()
        {
            return this.path;
        }

        public void SetPath(RelativeOidValue value)
        {
            this.path = value;
        }

        public RelativeOidValue GetParentPath()
        {
            return this.parentPath;
        }

        public void SetParentPath(RelativeOidValue value)
        {
            this.parentPath = value;
        }

        public EmberElementContainer GetParameter()
        {
            return this.parameter;
        }

        public void SetParameter(EmberElementContainer value)
        {
            this.parameter = value;
        }

        public string GetName()
        {
            return this.name;
        }

        public void SetName(string value)
        {
            this.name = value;
        }
    }

    /// <summary>
    /// Adds the contents object that FindNodeByPath checks and the decode handlers fill.
    /// </summary>
    internal class ElementContainer : Element
    {
        private EmberNode contents;

        public EmberNode GetContents()
        {
            return this.contents;
        }

        public void SetContents(EmberNode value)
        {
            contents = value;
        }
    }

    internal class QualifiedElement : ElementContainer
    {
        private Qualifier qualifier;

        public Qualifier GetQualifier()
        {
            return this.qualifier;
        }

        public void SetQualifier(Qualifier value)
        {
            qualifier = value;
        }
    }

    internal sealed partial class InvocationElement : QualifiedElement
    {
        public CommandType Invocation;

        /// <summary>
        /// Kind Command makes EncodeChildren send this element to EncodeCommand.
        /// </summary>
        public InvocationElement(CommandType invocation)
        {
            Kind = EmberElementKind.Command;
            this.Invocation = invocation;
        }
    }

    /// <summary>
    /// Holds one RootElement, created together with it. DecodeTag builds a new RootCollection for
    /// each root tag.
    /// </summary>
    internal sealed class RootCollection
    {
        public RootElement Root = new RootElement();
    }

    internal sealed class RootElement : ElementContainer
    {
        public RootElement()
        {
            Kind = EmberElementKind.RootElementCollection;
            // The root path is {1}. Its value type stays EndOfContent, because SetOidValue does
            // not change the type.
            int[] path = new int[] { 1 };
            this.SetPath(new RelativeOidValue());
            this.GetPath().SetOidValue(path);
        }
    }

    /// <summary>
    /// Base for readers that turn a frame's primitive values into TypedValues through DecodeValue.
    /// ProcessMessage receives the FrameState whose buffer holds the current value.
    /// </summary>
    internal abstract class ValueReader
    {
        private EmberElementType readerKind;

        public abstract void ProcessMessage(FrameState frame);

        public EmberElementType GetReaderKind()
        {
            return this.readerKind;
        }

        public void SetReaderKind(EmberElementType value)
        {
            readerKind = value;
        }

        /// <summary>
        /// value is replaced for the five handled types. For any other type it keeps what the
        /// caller passed, and if that is not null, its type tag is still overwritten with type.
        /// </summary>
        protected void DecodeValue(ref TypedValue value, EmberElementType type, FrameState frame)
        {
            EmberElementType valueType = type;
            switch (valueType)
            {
                case EmberElementType.Boolean:
                    // Any non-zero byte counts as true. An empty buffer throws.
                    value = new BooleanValue(frame.GetBuffer()[0] != 0);
                    break;
                case EmberElementType.Integer:
                    // Integer bytes are read big-endian, which is how BER stores them.
                    value = new IntegerValue(BerCodec.ReadBigEndianInt(frame.GetBuffer()));
                    break;
                case EmberElementType.UTF8String:
                    // The whole buffer is decoded as UTF-8 text.
                    value = new StringValue(Encoding.UTF8.GetString(frame.GetBuffer(), 0, frame.GetBuffer().Length));
                    break;
                case EmberElementType.RelativeOid:
                    value = new RelativeOidValue(BerCodec.DecodeRelativeOid(frame.GetBuffer()));
                    break;
                case EmberElementType.Real:
                    value = new RealValue();
                    (value as RealValue).SetRealValue((float)BerCodec.DecodeReal(frame.GetBuffer()));
                    break;
            }

            if (value != null)
            {
                value.SetValueType(type);
            }
        }
    }

    internal sealed class ValuePair
    {
        public TypedValue First;

        public TypedValue Second;
    }

    /// <summary>
    /// Pairs a tag class with an EmberElementType. The encoders use Encoding as the tag number, so
    /// with ContextSpecific, Integer gives the [2] context tag used in EncodeCommand.
    /// </summary>
    internal sealed class Header
    {
        public BerTagClass Context;

        public EmberElementType Encoding;
    }
}
