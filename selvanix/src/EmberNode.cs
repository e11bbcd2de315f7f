/*
 * Decodes the contents of Ember+ elements into typed values held on node objects. Each node kind
 * receives its element's children through ProcessMessage. The one-argument form gets a primitive
 * child whose context-specific tag, read from the FrameState, selects which field the shared
 * DecodeValue fills. The two-argument form gets the start of a nested element. Parameter nodes
 * fill named fields, sequence nodes collect pairs of values into Entries, and leaf nodes keep only
 * their element type; the container classes hold one node of each kind beside an element kind.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace selvanix
{
    /// <summary>
    /// Base of the decoded nodes: it keeps the element type given at construction and an active
    /// flag that a subclass can use to route later content, and it supplies DecodeValue to turn the
    /// current content buffer into a TypedValue.
    /// </summary>
    internal abstract class EmberNode
    {
        /// <summary>
        /// This is a public delegate field rather than an event, so any holder can assign or invoke
        /// it; RaiseValueChanged calls it with this node as sender and null event arguments.
        /// </summary>
        public System.EventHandler ValueChanged;

        private EmberElementType elementType;

        /// <summary>
        /// Within these classes only EmberParameterNode reads this flag, to send its later content
        /// to the nested updater once one has started.
        /// </summary>
        private bool isActive;

        /// <summary>
        /// Called for each primitive child of the element; state gives the child's tag (GetReader),
        /// its value type (GetMode) and its content bytes (GetBuffer).
        /// </summary>
        public abstract void ProcessMessage(FrameState state);

        /// <summary>
        /// Called when a nested element begins within this one; the overrides here decide from the
        /// tag in state alone and do not read type.
        /// </summary>
        public abstract void ProcessMessage(EmberElementType type, FrameState state);

        public EmberElementType GetElementType()
        {
            return this.elementType;
        }

        public void SetElementType(EmberElementType type)
        {
            this.elementType = type;
        }

        public bool IsActive()
        {
            return this.isActive;
        }

        public void SetIsActive(bool active)
        {
            this.isActive = active;
        }

        public virtual void RaiseValueChanged()
        {
            if (this.ValueChanged != null)
            {
                this.ValueChanged(this, null);
            }
        }

        /// <summary>
        /// Replaces value with a new object decoded from the whole buffer in state according to
        /// type. Types outside the five cases leave value as it was, so a field keeps its last
        /// decoded content. Whatever value then holds, if non-null, is stamped with type, which for
        /// an unhandled type retags the previous object.
        /// </summary>
        protected void DecodeValue(ref TypedValue value, EmberElementType type, FrameState state)
        {
            switch (type)
            {
                // An empty content buffer throws here, because byte 0 is read unconditionally.
                case EmberElementType.Boolean:
                    // Any non-zero first byte is true.
                    value = new BooleanValue(state.GetBuffer()[0] != 0);
                    break;
                case EmberElementType.Integer:
                    // The content is read as a big-endian integer, which is how BER encodes
                    // integers.
                    value = new IntegerValue(BerCodec.ReadBigEndianInt(state.GetBuffer()));
                    break;
                case EmberElementType.UTF8String:
                    // The whole buffer is decoded as UTF-8, with no terminator expected.
                    value = new StringValue(System.Text.Encoding.UTF8.GetString(state.GetBuffer(), 0, state.GetBuffer().Length));
                    break;
                case EmberElementType.RelativeOid:
                    // The content is decoded into its list of sub-identifiers;
                    // EmberPlusClient.DispatchConnectionStates reads element 0 of this list as a
                    // source number.
                    value = new RelativeOidValue(BerCodec.DecodeRelativeOid(state.GetBuffer()));
                    break;
                case EmberElementType.Real:
                    // The decoded real is cast to float, so only single precision is kept.
                    value = new RealValue();
                    (value as RealValue).SetRealValue((float)BerCodec.DecodeReal(state.GetBuffer()));
                    break;
            }
            if (value != null)
            {
                value.SetValueType(type);
            }
        }
    }

    /// <summary>
    /// This reader takes over a parameter node's content after a nested element with the Enumerated
    /// tag opens. A child with the EndOfContent tag fills PrimaryValue, a child with the Boolean
    /// tag fills SecondaryValue, and any other tag is ignored; a repeated tag replaces the earlier
    /// value.
    /// </summary>
    internal sealed class EmberPropertyUpdater : ValueReader
    {
        public TypedValue PrimaryValue;

        public TypedValue SecondaryValue;

        public EmberPropertyUpdater()
        {
            this.SetReaderKind(EmberElementType.Sequence);
        }

        public override void ProcessMessage(FrameState state)
        {
            Header header = state.GetReader();
            Header tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.PrimaryValue, state.GetMode(), state);
            }
            else
            {
                header = state.GetReader();
                tag = new Header
                {
                    Context = BerTagClass.ContextSpecific,
                    Encoding = EmberElementType.Boolean
                };
                if (BerCodec.TagsEqual(header, tag))
                {
                    this.DecodeValue(ref this.SecondaryValue, state.GetMode(), state);
                }
            }
        }
    }

    /// <summary>
    /// Container entry that stands for another node through its handle, with its kind set to
    /// Reference; it carries nothing besides the handle.
    /// </summary>
    internal sealed class EmberElementReference : ElementContainer
    {
        private EmberNodeHandle handle;

        public EmberElementReference(EmberNodeHandle handle)
        {
            this.Kind = EmberElementKind.Reference;
            this.handle = handle;
        }

        public EmberNodeHandle GetHandle()
        {
            return this.handle;
        }
    }

    /// <summary>
    /// Holds at most one node of each kind for an element; every setter simply replaces the
    /// previous node, and a getter returns null for a kind that was never set.
    /// </summary>
    internal abstract class EmberElementContainer : Element
    {
        private EmberParameterNode parameterNode;

        private UnsupportedNode invocationNode;

        private EmberLeafNode leafNode;

        private ValueCollector qualifiedNode;

        private LabelCollector matrixNode;

        private EmberSequenceNode sequenceNode;

        private InvocationRequest rootNode;

        public EmberParameterNode GetParameterNode()
        {
            return this.parameterNode;
        }

        public void SetParameterNode(EmberParameterNode node)
        {
            this.parameterNode = node;
        }

        public UnsupportedNode GetInvocationNode()
        {
            return this.invocationNode;
        }

        public void SetInvocationNode(UnsupportedNode node)
        {
            this.invocationNode = node;
        }

        public EmberLeafNode GetLeafNode()
        {
            return this.leafNode;
        }

        public void SetLeafNode(EmberLeafNode node)
        {
            this.leafNode = node;
        }

        public ValueCollector GetQualifiedNode()
        {
            return this.qualifiedNode;
        }

        public void SetQualifiedNode(ValueCollector node)
        {
            this.qualifiedNode = node;
        }

        public LabelCollector GetMatrixNode()
        {
            return this.matrixNode;
        }

        public void SetMatrixNode(LabelCollector node)
        {
            this.matrixNode = node;
        }

        public EmberSequenceNode GetSequenceNode()
        {
            return this.sequenceNode;
        }

        public void SetSequenceNode(EmberSequenceNode node)
        {
            this.sequenceNode = node;
        }

        public InvocationRequest GetRootNode()
        {
            return this.rootNode;
        }

        public void SetRootNode(InvocationRequest node)
        {
            this.rootNode = node;
        }
    }

    /// <summary>
    /// Root of a decoded tree: it is marked with the Root kind and gets a fresh InvocationRequest
    /// at construction, so GetRootNode is non-null from the start unless the node is replaced.
    /// </summary>
    internal sealed class EmberRootContainer : EmberElementContainer
    {
        public EmberRootContainer()
        {
            this.Kind = EmberElementKind.Root;
            this.SetRootNode(new InvocationRequest());
        }
    }

    /// <summary>
    /// Node whose content is ignored: both ProcessMessage overrides do nothing, so only the element
    /// type given to the constructor is kept.
    /// </summary>
    internal sealed class EmberLeafNode : EmberNode
    {
        public EmberLeafNode(EmberElementType type)
        {
            this.SetElementType(type);
        }

        public override void ProcessMessage(EmberElementType type, FrameState state)
        {
        }

        public override void ProcessMessage(FrameState state)
        {
        }
    }

    /// <summary>
    /// Collects pairs for a sequence element. A child with the EndOfContent tag fills First of the
    /// current pair, and one with the Boolean tag fills Second and appends the pair to Entries.
    /// Children tagged Integer and BitString fill FirstValue and SecondValue.
    /// EmberPlusClient.DispatchConnectionStates reads First of each entry as a target number and
    /// Second as a relative OID of sources.
    /// </summary>
    internal sealed class EmberSequenceNode : EmberNode
    {
        public TypedValue FirstValue;

        public TypedValue SecondValue;

        private bool entryComplete;

        /// <summary>
        /// This is the pair being filled; later First values overwrite it until a Second value
        /// appends it to Entries.
        /// </summary>
        private ValuePair currentEntry;

        /// <summary>
        /// The list only grows: nothing in this class removes entries, so pairs from earlier
        /// content stay in it.
        /// </summary>
        public List<ValuePair> Entries = new List<ValuePair>();

        public EmberSequenceNode(EmberElementType type)
        {
            this.SetElementType(type);
            this.currentEntry = new ValuePair();
        }

        public override void ProcessMessage(EmberElementType type, FrameState state)
        {
        }

        /// <summary>
        /// For example, tags 0,1,0,1 give two Entries. Tags 0,0,1 give one entry whose First is the
        /// second decoded value, because a tag 0 starts a new pair only after a Boolean tag has
        /// completed the previous one.
        /// </summary>
        public override void ProcessMessage(FrameState state)
        {
            // A new pair object is started at a tag 0 that follows a completed pair, whatever other
            // tags came between them.
            if (state.GetReader().Encoding == EmberElementType.EndOfContent && this.entryComplete)
            {
                this.currentEntry = new ValuePair();
                this.entryComplete = false;
            }
            Header header = state.GetReader();
            Header tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.currentEntry.First, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Boolean
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                // If two Boolean tags arrive with no tag 0 between them, the current pair has its
                // Second overwritten and is appended a second time.
                this.DecodeValue(ref this.currentEntry.Second, state.GetMode(), state);
                this.entryComplete = true;
                this.Entries.Add(this.currentEntry);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Integer
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.FirstValue, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.BitString
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.SecondValue, state.GetMode(), state);
            }
        }
    }

    /// <summary>
    /// Holds the fields of a parameter element, each filled by the child whose context tag matches
    /// it, and ignores children with any other tag. Once a nested element with the Enumerated tag
    /// opens, every later primitive child goes to a fresh EmberPropertyUpdater instead of these
    /// fields.
    /// </summary>
    internal sealed class EmberParameterNode : EmberNode
    {
        public TypedValue Identifier;

        public TypedValue Value;

        public TypedValue Description;

        public TypedValue Factor;

        public TypedValue Minimum;

        public TypedValue Maximum;

        public TypedValue Step;

        public TypedValue DefaultValue;

        public TypedValue Access;

        /// <summary>
        /// A new instance replaces this one each time a nested Enumerated element opens, so values
        /// decoded into an earlier updater are not carried over.
        /// </summary>
        public EmberPropertyUpdater Updater;

        public TypedValue Enumeration;

        public TypedValue Formula;

        /// <summary>
        /// This stays null until the two-argument ProcessMessage activates the node; from then on
        /// it is the same object as Updater.
        /// </summary>
        private ValueReader activeReader;

        public EmberParameterNode(EmberElementType type)
        {
            this.SetElementType(type);
            this.Updater = new EmberPropertyUpdater();
            // The node must start inactive because activeReader is still null, and the first
            // one-argument ProcessMessage would otherwise dereference it.
            this.SetIsActive(false);
        }

        public override void ProcessMessage(FrameState state)
        {
            // IsActive is set only by the two-argument ProcessMessage, together with the reader,
            // and is never cleared here.
            if (this.IsActive())
            {
                this.activeReader.ProcessMessage(state);
                return;
            }
            // Each tag test below ends the call on a match, so one child fills at most one field,
            // and a repeated tag overwrites that field with the newer value.
            Header header = state.GetReader();
            Header tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Identifier, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Boolean
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Value, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Integer
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Formula, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.BitString
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Description, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.OctetString
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Factor, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Null
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Minimum, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.ObjectIdentifier
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Maximum, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.ObjectDescriptor
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Step, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.External
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.DefaultValue, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Real
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Access, state.GetMode(), state);
                return;
            }
            header = state.GetReader();
            tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EmbeddedPdv
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.DecodeValue(ref this.Enumeration, state.GetMode(), state);
            }
        }

        /// <summary>
        /// Starts a nested element. If its tag matches, a fresh updater replaces the old one and
        /// takes over decoding from then on; any other nested element leaves the node as it was.
        /// </summary>
        public override void ProcessMessage(EmberElementType type, FrameState state)
        {
            Header header = state.GetReader();
            Header tag = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.Enumerated
            };
            if (BerCodec.TagsEqual(header, tag))
            {
                this.SetIsActive(true);
                this.Updater = new EmberPropertyUpdater();
                this.activeReader = this.Updater;
            }
        }
    }
}
