/*
 * Thin helpers over keys under HKEY_CURRENT_USER. The writers open a path for writing and create
 * it when it is absent, the readers return empty results for missing keys, and the deleter removes
 * a whole key. Opened RegistryKey handles are returned as Object and are not closed here, so
 * disposing them is left to the caller.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BACKUP_ARQUIVOS_DALSAFEN
{
    public class RegistroWindows
    {
        public static Object CriarChaveRegistro(string CaminhoDaChave)
        {
            var chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave.Trim(), true);
            if (chave == null)
            {
                // CreateSubKey also builds any missing intermediate keys, so a path like
                // Software\A\B works even when Software\A does not exist yet.
                chave = Registry.CurrentUser.CreateSubKey(CaminhoDaChave.Trim());
            }
            return chave;
        }

        /// <summary>
        /// Creates the subkey, together with its parent when the parent is missing, and returns it
        /// open.
        /// </summary>
        public static Object CriarSubChave(string NomeDaChave, string NovaSubChave)
        {
            var chave = Registry.CurrentUser.OpenSubKey(NomeDaChave.Trim(), true);
            if (chave == null)
            {
                chave = Registry.CurrentUser.CreateSubKey(NomeDaChave.Trim() + "\\" + NovaSubChave.Trim());
            }
            else
            {
                chave = chave.CreateSubKey(NovaSubChave.Trim());
            }
            return chave;
        }

        public static Object GravarValorDaChave(string CaminhoDaChave, string NomeDoCampo, string ValorDoCampo)
        {
            RegistryKey chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave.Trim(), true);
            if (chave == null)
            {
                chave = Registry.CurrentUser.CreateSubKey(CaminhoDaChave.Trim());
                // Only the value is trimmed, not the field name, and it is stored as a string
                // value.
                chave.SetValue(NomeDoCampo, ValorDoCampo.Trim());
            }
            else
            {
                chave.SetValue(NomeDoCampo, ValorDoCampo.Trim());
            }
            return chave;
        }

        public static string LerValorDaChave(string CaminhoDaChave, string NomeDoCampo)
        {
            RegistryKey chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave, true);
            if (chave != null)
            {
                var valor = chave.GetValue(NomeDoCampo.Trim());
                if (valor == null)
                {
                    // A missing key and a missing value both come back as "", so callers cannot
                    // tell them apart from a stored empty string.
                    return "";
                }
                else
                {
                    return valor.ToString();
                }
            }

            return "";
        }

        public static System.Collections.Generic.List<string> LerTodoValorDaChave(string CaminhoDaChave)
        {
            RegistryKey chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave, true);
            if (chave != null)
            {
                // A key that holds no values gives an empty list; only a missing key gives null.
                var valor = chave.GetValueNames().ToList();
                if (valor == null)
                {
                    return null;
                }
                else
                {
                    return valor;
                }
            }
            else
            {
                return null;
            }
        }

        public static Object ApagarValorDaChave(string CaminhoDaChave)
        {
            RegistryKey chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave.Trim(), true);
            if (chave != null)
            {
                // This deletes the entire subkey, not a single value, and DeleteSubKey throws if
                // the key still has subkeys. The handle returned was opened before the deletion,
                // or is null when there was nothing to delete.
                Registry.CurrentUser.DeleteSubKey(CaminhoDaChave.Trim());
            }
            return chave;
        }
    }
}
