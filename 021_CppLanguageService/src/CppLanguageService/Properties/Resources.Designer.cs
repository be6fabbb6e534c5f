namespace CppLanguageService.Properties
{
	[global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCode]
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;
		private static global::System.Globalization.CultureInfo resourceCulture;

		internal Resources()
		{
		}

		[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new global::System.Resources.ResourceManager("CppLanguageService.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static global::System.Drawing.Bitmap bulb16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("bulb16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap call_in
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("call_in", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap call_out
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("call_out", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap doc_err
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("doc_err", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap doc_info
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("doc_info", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap doc_warn
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("doc_warn", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap down16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("down16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap file16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("file16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap folder16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("folder16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap green_right_long_16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("green_right_long_16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap green6
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("green6", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap green8
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("green8", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap led_green
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("led_green", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap led_red
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("led_red", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap reference
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("reference", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap search16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("search16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap snippet16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("snippet16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap up16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("up16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap warn16
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("warn16", resourceCulture); }
		}

		internal static global::System.Drawing.Bitmap yellow6
		{
			get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("yellow6", resourceCulture); }
		}
	}
}
