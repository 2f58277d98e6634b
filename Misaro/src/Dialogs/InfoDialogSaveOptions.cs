/*
 * Holds a content format, text or XML, and the default filename used when info-dialog content is
 * saved; both are set only through the constructor.
 */
using System;

namespace Misaro.Dialogs
{
	public class InfoDialogSaveOptions
	{
		public InfoDialogSaveOptions(InfoDialogContentFormat contentFormat, string defaultFilename)
		{
			this.ContentFormat = contentFormat;
			this.DefaultFilename = defaultFilename;
		}

		public InfoDialogContentFormat ContentFormat { get; private set; }
		public String DefaultFilename { get; private set; }

		public enum InfoDialogContentFormat
		{
			Text,
			Xml
		}
	}
}
