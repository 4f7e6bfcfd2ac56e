/*
 * Lists the kinds of system information records, each with a Display name for presentation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using HealthMonitor.LocalStorage.Repository;
using Microsoft.EntityFrameworkCore;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Models;

namespace HealthMonitor.LocalStorage.Models
{
		public enum SystemInfoType
		{
				[Display(Name = "CPU")]
				CPU,
				HDD,
				[Display(Name = "S.M.A.R.T.")]
				SMART,
				/// <summary>
				/// Aliases reuse existing values, so S_M_A_R_T and OS equal SMART (2) and
				/// SystemInfo equals CPU (0).
				/// </summary>
				[Display(Name = "S.M.A.R.T.")]
				S_M_A_R_T = SMART,
				[Display(Name = "CPU")]
				SystemInfo = CPU,
				[Display(Name = "S.M.A.R.T.")]
				OS = SMART
		}
}
