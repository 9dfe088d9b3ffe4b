/*
 * Wraps model objects so Android can carry them inside a Parcel. Each subclass writes its model's
 * fields in a fixed order and reads them back in exactly that order. Android finds each subclass's
 * static CREATOR field, exported from InitializeCreator, and uses the shared Creator to build an
 * empty parcel holding a new model, which ReadFromParcel then fills. Nested models are written as
 * nested parcelables: font, soundtrack and words inside a sequence, and the sequence inside a
 * dravevik.
 */
using System;
using System.Linq;
using Android.OS;
using Java.Interop;

namespace Dravevik.Data
{
    public abstract class BaseParcel<T> : Java.Lang.Object, IParcelable where T: new()
    {
        /// <summary>
        /// Never null after construction, because both constructors fill it; Dispose resets it.
        /// </summary>
        protected T _content;

        protected BaseParcel()
        {
            _content = new T();
        }

        protected BaseParcel(T content)
        {
            _content = content;
            // A null model is replaced with a fresh one, so writing a missing nested model
            // produces a default-valued entry instead of failing.
            if (_content == null)
            {
                _content = new T();
            }
        }

        public T Content
        {
            get { return _content; }
        }

        public int DescribeContents()
        {
            // Zero tells Android the parcel carries no file descriptors.
            return 0;
        }

        /// <summary>
        /// The base reads and writes nothing. Overrides must read fields in the same order and with
        /// the same types as the matching WriteToParcel, or every later field shifts.
        /// </summary>
        public virtual void ReadFromParcel(Parcel source)
        {
            
        }

        public virtual void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
            
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _content = default(T);
            }
        }

        /// <summary>
        /// K is the model type and U the parcel type. U's parameterless constructor creates a new
        /// K, which ReadFromParcel then fills from the source.
        /// </summary>
        public class Creator<K, U> : Java.Lang.Object, IParcelableCreator where K: new() where U: BaseParcel<K>, new()
        {
            /// <summary>
            /// Holds only the most recently created parcel, which is disposed along with the
            /// creator.
            /// </summary>
            private U _parcel;

            public Java.Lang.Object CreateFromParcel(Parcel source)
            {
                _parcel = new U();
                _parcel.ReadFromParcel(source);
                return _parcel;
            }

            public Java.Lang.Object[] NewArray(int size)
            {
                return new U[size];
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing && _parcel != null)
                {
                    _parcel.Dispose();
                }
            }
        }
    }

    public class FontParcel : BaseParcel<Dravevik.Models.Creation.FontModel>
    {
        public FontParcel()
        {
        }

        public FontParcel(Dravevik.Models.Creation.FontModel font) : base(font)
        {
        }

        public override void ReadFromParcel(Parcel source)
        {
            // The Guid travels as its string form; Guid.Parse throws FormatException if the
            // strings are read out of step with the write order.
            _content.Id = Guid.Parse(source.ReadString());
            _content.Name = source.ReadString();
            _content.Path = source.ReadString();
        }

        public override void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
        	dest.WriteString(_content.Id.ToString());
			dest.WriteString(_content.Name);
			dest.WriteString(_content.Path);
		}

		/// <summary>
		/// ExportField publishes the returned creator as the static Java field CREATOR, which
		/// Android requires in order to unparcel this type.
		/// </summary>
		[ExportField("CREATOR")]
		public static BaseParcel<Dravevik.Models.Creation.FontModel>.Creator<Dravevik.Models.Creation.FontModel, FontParcel> InitializeCreator ()
		{
			return new BaseParcel<Dravevik.Models.Creation.FontModel>.Creator<Dravevik.Models.Creation.FontModel, FontParcel>();
		}
    }

    public class SequenceParcel : BaseParcel<Dravevik.Models.Creation.SequenceModel>
    {
        public SequenceParcel()
        {
        }

        public SequenceParcel(Dravevik.Models.Creation.SequenceModel sequence) : base(sequence)
        {
        }

        public override void ReadFromParcel(Parcel source)
        {
            _content.Id = Guid.Parse(source.ReadString());
            _content.Sentence = source.ReadString();
            _content.Duration = source.ReadFloat();
            _content.FadeBegin = source.ReadFloat();
            _content.FadeDuration = source.ReadFloat();
            // A throwaway instance supplies the class loader needed to resolve the nested parcel's
            // Java class.
            _content.Font = ((FontParcel) source.ReadParcelable(new FontParcel().Class.ClassLoader)).Content;
            _content.Soundtrack = ((SoundtrackParcel) source.ReadParcelable(new SoundtrackParcel().Class.ClassLoader)).Content;
            // Each array element is cast back to WordParcel and unwrapped, so the model receives a
            // fresh list rather than the parcels.
            _content.Words = new System.Collections.Generic.List<Dravevik.Models.Creation.WordModel>(source.ReadParcelableArray(
                new WordParcel().Class.ClassLoader).Select(parcel => ((WordParcel) parcel).Content));
        }

        public override void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
            dest.WriteString(_content.Id.ToString());
			dest.WriteString(_content.Sentence);
			dest.WriteFloat(_content.Duration);
			dest.WriteFloat(_content.FadeBegin);
			dest.WriteFloat(_content.FadeDuration);
			// Wrapping a null Font in a new FontParcel writes a default font, so the reader always
			// finds a nested parcel at this position.
			dest.WriteParcelable(new FontParcel(_content.Font), flags);
			dest.WriteParcelable(new SoundtrackParcel(_content.Soundtrack), flags);
			dest.WriteParcelableArray(_content.Words.Select(word => new WordParcel(word)).ToArray(), flags);
		}

		[ExportField("CREATOR")]
		public static BaseParcel<Dravevik.Models.Creation.SequenceModel>.Creator<Dravevik.Models.Creation.SequenceModel, SequenceParcel> InitializeCreator ()
		{
			return new BaseParcel<Dravevik.Models.Creation.SequenceModel>.Creator<Dravevik.Models.Creation.SequenceModel, SequenceParcel>();
		}
    }

    public class SliceParcel : BaseParcel<Dravevik.Models.Creation.SliceModel>
    {
        public SliceParcel()
        {
        }

        public SliceParcel(Dravevik.Models.Creation.SliceModel slice) : base(slice)
        {
        }

        public override void ReadFromParcel(Parcel source)
        {
            // The Id is a string here and is stored as is. The Type arrives as the enum name that
            // WriteToParcel wrote with ToString and is passed to EnumHelper.Parse.
            _content.Id = source.ReadString();
            _content.Type = Dravevik.Utils.EnumHelper.Parse<Dravevik.Models.Creation.SliceModel.SliceType>(source.ReadString());
            _content.ServerEndpoint = source.ReadString();
            _content.VideoSDPath = source.ReadString();
            _content.VideoHDPath = source.ReadString();
            _content.ThumbnailPath = source.ReadString();
            _content.ScreenshotPath = source.ReadString();
            _content.LocalPath = source.ReadString();
        }

        public override void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
			dest.WriteString(_content.Id.ToString());
			dest.WriteString(_content.Type.ToString());
			dest.WriteString(_content.ServerEndpoint);
			dest.WriteString(_content.VideoSDPath);
			dest.WriteString(_content.VideoHDPath);
			dest.WriteString(_content.ThumbnailPath);
			dest.WriteString(_content.ScreenshotPath);
			dest.WriteString(_content.LocalPath);
        }

		[ExportField("CREATOR")]
		public static BaseParcel<Dravevik.Models.Creation.SliceModel>.Creator<Dravevik.Models.Creation.SliceModel, SliceParcel> InitializeCreator ()
		{
			return new BaseParcel<Dravevik.Models.Creation.SliceModel>.Creator<Dravevik.Models.Creation.SliceModel, SliceParcel>();
		}
    }

    public class SoundtrackParcel : BaseParcel<Dravevik.Models.Creation.SoundtrackModel>
    {
        public SoundtrackParcel()
        {
        }

        public SoundtrackParcel(Dravevik.Models.Creation.SoundtrackModel soundtrack) : base(soundtrack)
        {
        }

        public override void ReadFromParcel(Parcel source)
        {
            _content.Id = Guid.Parse(source.ReadString());
            _content.Name = source.ReadString();
            _content.Path = source.ReadString();
        }

        public override void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
        	dest.WriteString(_content.Id.ToString());
			dest.WriteString(_content.Name);
			dest.WriteString(_content.Path);
		}

		[ExportField("CREATOR")]
		public static BaseParcel<Dravevik.Models.Creation.SoundtrackModel>.Creator<Dravevik.Models.Creation.SoundtrackModel, SoundtrackParcel> InitializeCreator ()
		{
			return new BaseParcel<Dravevik.Models.Creation.SoundtrackModel>.Creator<Dravevik.Models.Creation.SoundtrackModel, SoundtrackParcel>();
		}
    }

    public class DravevikParcel : BaseParcel<Dravevik.Models.DravevikModel>
    {
        public DravevikParcel()
        {
        }

        public DravevikParcel(Dravevik.Models.DravevikModel dravevik) : base(dravevik)
        {
        }

        public override void ReadFromParcel(Parcel source)
        {
            _content.Id = Guid.Parse(source.ReadString());
            _content.Sentence = source.ReadString();
            _content.DisplayText = source.ReadString();
            _content.Sequence = ((SequenceParcel) source.ReadParcelable(new SequenceParcel().Class.ClassLoader)).Content;
            // ToBinary and FromBinary keep the DateTime's Kind as well as its ticks, so local and
            // UTC times read back unchanged.
            _content.CreatedAt = DateTime.FromBinary(source.ReadLong());
        }

        public override void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
        	dest.WriteString(_content.Id.ToString());
			dest.WriteString(_content.Sentence);
			dest.WriteString(_content.DisplayText);
			// The sequence carries its own nested font, soundtrack and words, so one write here
			// serialises the whole tree.
			dest.WriteParcelable(new SequenceParcel(_content.Sequence), flags);
			dest.WriteLong(_content.CreatedAt.ToBinary());
		}

		[ExportField("CREATOR")]
		public static BaseParcel<Dravevik.Models.DravevikModel>.Creator<Dravevik.Models.DravevikModel, DravevikParcel> InitializeCreator ()
		{
			return new BaseParcel<Dravevik.Models.DravevikModel>.Creator<Dravevik.Models.DravevikModel, DravevikParcel>();
		}
    }
}
