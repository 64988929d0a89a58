/*
 * WPF binding converter that turns a UserRole value into an Indonesian display label, for one-way
 * use only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SolleDex.Models;

namespace SolleDex.Converters
{
    /// <summary>
    /// Konversi UserRole enum ke label tampilan Indonesia.
    /// </summary>
    public class UserRoleDisplayConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Anything that is not a UserRole, including null or a boxed int, shows as an empty
            // string.
            if (value is not UserRole role)
                return string.Empty;

            // Roles without an arm fall back to the enum member name, and an undefined numeric
            // value shows as its number.
            return role switch
            {
                UserRole.SuperAdmin         => "Super Admin",
                UserRole.Operator           => "Operator",
                UserRole.KepalaSekolah      => "Kepala Sekolah",
                UserRole.Tu                 => "Tata Usaha",
                UserRole.Guru               => "Guru",
                UserRole.GuruPendamping     => "Guru Pendamping",
                UserRole.Siswa              => "Siswa",
                UserRole.WaliMurid          => "Wali Murid",
                UserRole.StafSekolah        => "Staf sekolah",
                _                           => role.ToString()
            };
        }

        /// <summary>
        /// ConvertBack throws NotSupportedException, so a two-way binding fails when it writes
        /// back.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
