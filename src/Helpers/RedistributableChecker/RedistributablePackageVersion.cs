using System;

namespace EasyPDF.Helpers.RedistributableChecker
{
	/// <summary>
	/// Version of the Microsoft Visual C++ Redistributable Package
	/// </summary>
	public enum RedistributablePackageVersion
	{
		/// <summary>
		/// Version 2005 x86
		/// </summary>
		VC2005x86,
		/// <summary>
		/// Version 2005 x64
		/// </summary>
		VC2005x64,
		/// <summary>
		/// Version 2008 x86
		/// </summary>
		VC2008x86,
		/// <summary>
		/// Version 2008 x64
		/// </summary>
		VC2008x64,
		/// <summary>
		/// Version 2010 x86
		/// </summary>
		VC2010x86,
		/// <summary>
		/// Version 2010 x64
		/// </summary>
		VC2010x64,
		/// <summary>
		/// Version 2012 x86
		/// </summary>
		VC2012x86,
		/// <summary>
		/// Version 2012 x64
		/// </summary>
		VC2012x64,
		/// <summary>
		/// Version 2013 x86
		/// </summary>
		VC2013x86,
		/// <summary>
		/// Version 2013 x64
		/// </summary>
		VC2013x64,
		/// <summary>
		/// Version 2015 x86
		/// </summary>
		VC2015x86,
		/// <summary>
		/// Version 2015 x64
		/// </summary>
		VC2015x64,
		/// <summary>
		/// Version 2017 x86
		/// </summary>
		VC2017x86,
		/// <summary>
		/// Version 2017 x64
		/// </summary>
		VC2017x64,
		/// <summary>
		/// Version 2015-2019 x86
		/// </summary>
		VC2015to2019x86,
		/// <summary>
		/// Version 2015-2019 x64
		/// </summary>
		VC2015to2019x64
	}
}
