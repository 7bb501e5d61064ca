using UnityEngine;
using System;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace EvraRex
{
	public class Format
	{
		public static string FloatToString(float _float, int _precision = -1)
		{
			string _str = "";

			if (_precision == 0)
			{
				_str = _float.ToString("0");
			}
			else if (_precision > 0)
			{
				string _format = "0.";
				for (int i = 0; i < _precision; i++) _format += "#";
				_str = _float.ToString(_format);
			}
			else
			{
				_str = _float.ToString();
			}

			return _str.Replace(",", ".");
		}
	}
}
