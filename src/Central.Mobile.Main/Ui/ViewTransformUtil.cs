/*
 * Resolves view transforms by name from a registry built on first use, keyed by each transform's
 * trimmed lower-case name. Lookups normalize the same way, so " Date " finds a transform
 * registered as "date".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Ui.ViewTransforms;

namespace Central.Mobile.Main.Ui
{
	public static class ViewTransformUtil
	{
		private static Dictionary<string, IViewTransform> _transforms; 
		
		/// <summary>
		/// A null, empty or unknown name falls back to the first transform the dictionary
		/// enumerates instead of returning null.
		/// </summary>
		public static IViewTransform GetTransform(string name)
		{
			if(_transforms == null)
			{
				_transforms = GetTransforms();
			}
			if(string.IsNullOrEmpty(name))
			{
				return _transforms.Values.ElementAt(0);
			}
			else
			{
				IViewTransform transform;
				_transforms.TryGetValue(name.Trim().ToLower(), out transform);
				return transform ?? _transforms.Values.ElementAt(0);
			}
		}

		/// <summary>
		/// Dictionary.Add throws if two transforms share a normalized name.
		/// </summary>
		private static void AddDictEntry(Dictionary<string, IViewTransform> dict, IViewTransform transform)
		{
			dict.Add(transform.GetTransformName().Trim().ToLower(), transform);
		}

		private static Dictionary<string, IViewTransform> GetTransforms()
		{
			var transforms = new Dictionary<string, IViewTransform>();
			AddDictEntry(transforms, new DefaultViewTransform());
			AddDictEntry(transforms, new DateViewTransform());
			AddDictEntry(transforms, new StateShortenViewTransform());
			AddDictEntry(transforms, new DurationViewTransform());
			AddDictEntry(transforms, new DateTimeViewTransform());
			AddDictEntry(transforms, new FirstCharacterViewTransform());
			AddDictEntry(transforms, new TitleCaseViewTransform());
			AddDictEntry(transforms, new StateOrderViewTransform());
			AddDictEntry(transforms, new DateStringViewTransform());
			AddDictEntry(transforms, new DateTimeObjectViewTransform());
			return transforms;
		}
	}
}
