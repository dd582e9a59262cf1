/*
 * Opens the current user's personal store read-only and takes a certificate from the selection
 * dialog or by serial number. It closes the store, throws if nothing was found and, when trace is
 * set, shows its subject, serial and expiry.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace nfec
{
    /// <summary>
    /// Finds the client certificate in the current user's personal store.
    /// </summary>
    public class Certificado
    {
        /// <summary>
        /// "xxx" lets the user choose the certificate; any other value is the serial number.
        /// </summary>
        public X509Certificate2 BuscaNroSerie(string nroSerie, bool opcao, bool trace)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly makes Open throw if the store does not exist.
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            X509Certificate2 certificado = null;
            try
            {
                if (nroSerie == "xxx")
                {
                    // If the user cancels, the collection is empty and certificado stays null.
                    X509Certificate2Collection escolhidos = X509Certificate2UI.SelectFromCollection(store.Certificates, "Certificado digital", "Escolha o certificado para a NF-e", X509SelectionFlag.SingleSelection);
                    if (escolhidos.Count > 0)
                        certificado = escolhidos[0];
                }
                else
                {
                    // With validOnly false, expired certificates also match. The loop keeps the
                    // last one with a private key.
                    X509Certificate2Collection encontrados = store.Certificates.Find(X509FindType.FindBySerialNumber, nroSerie, false);
                    foreach (X509Certificate2 cert in encontrados)
                        if (cert.HasPrivateKey)
                            certificado = cert;
                }
            }
            finally
            {
                store.Close();
            }

            // Reached both on a cancelled dialog and on a serial with no private-key match.
            if (certificado == null)
                throw new Exception("Certificado digital não localizado: " + nroSerie);

            if (trace)
                MessageBox.Show("Certificado: " + certificado.Subject + "\r\nNº de série: " + certificado.SerialNumber + "\r\nValidade: " + certificado.NotAfter.ToString(), "Certificado", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return certificado;
        }
    }
}
