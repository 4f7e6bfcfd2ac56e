using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using HealthMonitor.LocalStorage.Repository;
using Microsoft.EntityFrameworkCore;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.DM;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.Data.VSS;

namespace HealthMonitor.LocalStorage.Models
{
		/// <summary>
		/// Categories of host resource samples; each value selects one history series when querying
		/// by time range.
		/// </summary>
		public enum SystemInfoType
		{
				/// <summary>
				/// The Display name gives the label text where the plain member name would read
				/// differently.
				/// </summary>
				[Display(Name = "CPU")]
				CPU,
				HDD,
				[Display(Name = "S.M.A.R.T.")]
				SMART
		}
}
