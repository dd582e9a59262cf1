/*
 * Builds an NF-e XML document from parallel string arrays passed in by a COM client, writes it
 * line by line to a file named after the generated Id, and can sign that file afterwards.
 * Infecsharp is the dual COM interface that exposes GeraNFe, and the partial class nfecsharp
 * implements it. The method also calls ValidaLicenca, ChaveAcessoNFe and AssinarArquivoXML from
 * the same class, plus the util helpers. Control runs in a fixed order: license check, emitter
 * settings read from the registry key HKCU\nfe, access-key computation, then one pass that writes
 * every group in the element order the layout expects, then cleanup and optional signing. Every
 * input array is read at fixed positions, so callers and this method must agree on each index. The
 * result is always a string: the Id, the Id followed by an error text, or an error text alone.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace nfec
{
    /// <summary>
    /// Interface
    /// </summary>
    [GuidAttribute("895520A7-6439-477e-943E-FF7C7642C3D7")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Infecsharp
    {
        /// <summary>
        /// Gera o arquivo temporario de NFe e assina
        /// </summary>
        [DispId(2)]
        string GeraNFe(string[] ide, string[] emit, string[] dest, string[,] detProd, string[] total, string[] transp, string[] cobr, string[] infAdic, string[] autXML, bool assinar);
    }
    /// <summary>
    /// Metodos do nfecsharp controle da NFe
    /// </summary>
    public partial class nfecsharp : Infecsharp
    {
        /// <summary>
        /// Gera o XML da NFe e assina quando solicitado
        /// </summary>
        /// <param name="ide">Identificação</param>
        /// <param name="emit">Emitente</param>
        /// <param name="dest">Destinatário</param>
        /// <param name="detProd">Produtos/ICMS/IPI/PISs/COFINS</param>
        /// <param name="total">Totais</param>
        /// <param name="transp">Transporte</param>
        /// <param name="cobr">Cobrança</param>
        public string GeraNFe(string[] ide, string[] emit, string[] dest, string[,] detProd, string[] total, string[] transp, string[] cobr, string[] infAdic, string[] autXML, bool assinar)
        {
            // There are two levels of error handling. This outer try turns any failure before the
            // writer exists (license, registry, key computation, path, file creation) into the
            // text returned by util.MostrarMensagem. The inner try further down covers only the
            // XML writing. Either way the COM caller gets a string back, not an exception.
            try
            {
                // Nothing is read or written unless ValidaLicenca returns true. On false the
                // method returns the fixed failure text at the end without opening the registry or
                // creating a file.
                if (ValidaLicenca())
                {
                    // NFe holds the element Id: the literal "NFe" followed by the key from
                    // ChaveAcessoNFe. The same string names the output file, fills the Id
                    // attribute, supplies the cDV character and is returned to the caller, so
                    // these four always agree.
                    string NFe = string.Empty;
                    RegistryKey key;
                    // Opens HKCU\nfe with write access. Every emitter setting used below
                    // (UnidadeFederada, CNPJ, PathPrincipal, VerProc, Ambiente, TipoDanfe) comes
                    // from this key. OpenSubKey returns null when the key does not exist; the
                    // first GetValue then throws, and the outer catch reports it. A missing named
                    // value makes GetValue return null, and the following ToString throws the same
                    // way.
                    key = Registry.CurrentUser.OpenSubKey("nfe", true);
                    // ChaveAcessoNFe receives, in order: the UF code from util.CodUFIBGE, the
                    // emission date-time ide[7], the registry CNPJ, then model ide[4], series
                    // ide[5], number ide[6], emission type ide[11] and code ide[1]. The last five
                    // are parsed with Convert.ToInt32, so a non-numeric or empty value throws
                    // FormatException before any file is created and ends in the outer catch.
                    NFe = "NFe" + ChaveAcessoNFe(util.CodUFIBGE(key.GetValue("UnidadeFederada").ToString()).ToString(), ide[7], key.GetValue("CNPJ").ToString(), Convert.ToInt32(ide[4]), Convert.ToInt32(ide[5]), Convert.ToInt32(ide[6]), Convert.ToInt32(ide[11]), Convert.ToInt32(ide[1]));
                    // An empty PathPrincipal falls back to the application's startup folder. The
                    // file name is the Id plus ".xml" under nfe\arquivos, so generating the same
                    // key twice targets the same file. That folder must already exist, because
                    // StreamWriter does not create directories; if it is missing, the exception
                    // goes to the outer catch.
                    string path = (key.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : key.GetValue("PathPrincipal").ToString()) + "\\nfe\\arquivos\\" + NFe + ".xml";
                    // With append set to false, an existing file for this key is replaced. With no
                    // encoding argument, StreamWriter writes UTF-8, which is the encoding named in
                    // the declaration written first.
                    StreamWriter writer = new StreamWriter(path, false);
                    // Inner try: from here on, a failure stops the output partway through the
                    // document. The catch appends the message to the returned Id, and the finally
                    // closes the writer and the registry key on every path, so whatever was
                    // written reaches the disk.
                    try
                    {
                        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        writer.WriteLine("<NFe xmlns =\"http://www.portalfiscal.inf.br/nfe\" >");
                        // The versao attribute comes from the registry value VerProc. It is
                        // unrelated to ide[27], which fills the verProc element further down, so
                        // the two can differ.
                        writer.WriteLine("<infNFe Id=\"" + NFe + "\" versao=\"" + key.GetValue("VerProc") + "\">");
                        writer.WriteLine("\t\t<ide>");
                        // cUF repeats the same CodUFIBGE conversion passed as the first argument
                        // of ChaveAcessoNFe, so this element and the key always use the same code.
                        writer.WriteLine("\t\t    <cUF>" + util.CodUFIBGE(key.GetValue("UnidadeFederada").ToString()).ToString() + "</cUF>");
                        // D8 pads the parsed integer with zeros on the left to eight digits:
                        // ide[1] = "4521" becomes 00004521. A value with more than eight digits is
                        // written in full, and a negative one keeps its minus sign in front of the
                        // padding. Because the same ide[1] is parsed for the key, cNF and the key
                        // share one integer.
                        writer.WriteLine("\t\t\t<cNF>" + string.Format("{0:D8}", Convert.ToInt32(ide[1])) + "</cNF>");
                        // natOp goes through util.LimpaTexto only; unlike the names further down,
                        // no length argument is applied to it.
                        writer.WriteLine("\t\t\t<natOp>" + util.LimpaTexto(ide[2]) + "</natOp>");
                        writer.WriteLine("\t\t\t<indPag>" + ide[3] + "</indPag>");
                        writer.WriteLine("\t\t\t<mod>" + ide[4] + "</mod>");
                        // serie and nNF are trimmed here and written as text, while the key
                        // received them as integers. A series "001" is therefore written as 001
                        // here but reaches ChaveAcessoNFe as 1. Convert.ToInt32 also accepts
                        // surrounding spaces, so both forms come from the same input.
                        writer.WriteLine("\t\t\t<serie>" + ide[5].Trim() + "</serie>");
                        writer.WriteLine("\t\t\t<nNF>" + ide[6].Trim() + "</nNF>");
                        writer.WriteLine("\t\t\t<dhEmi>" + ide[7] + "</dhEmi>");
                        // dhSaiEnt is optional, and only an empty string omits it. A null ide[8]
                        // is not equal to string.Empty, so it writes the element with no text.
                        if (ide[8] != string.Empty) writer.WriteLine("\t\t\t<dhSaiEnt>" + ide[8] + "</dhSaiEnt>");
                        writer.WriteLine("\t\t\t<tpNF>" + ide[9] + "</tpNF>");
                        // idDest, indPres and verProc come from indexes 25 to 27. The reference
                        // branches read up to ide[36], so ide must hold at least 37 entries
                        // whenever the rural branch is reached.
                        writer.WriteLine("\t\t\t<idDest>" + ide[25] + "</idDest>");
                        writer.WriteLine("\t\t\t<cMunFG>" + ide[10] + "</cMunFG>");
                        // tpAmb is read once and used twice: for the tpAmb element and to replace
                        // the recipient name when it equals "2".
                        string tpAmb = key.GetValue("Ambiente").ToString();
                        // tpImp comes from the TipoDanfe registry value, not from the caller's
                        // arrays, so every note printed from the same registry key uses the same
                        // value.
                        writer.WriteLine("\t\t\t<tpImp>" + key.GetValue("TipoDanfe").ToString() + "</tpImp>");
                        writer.WriteLine("\t\t\t<tpEmis>" + ide[11] + "</tpEmis>");
                        // cDV is the character at index 46 of the Id. The prefix "NFe" fills
                        // indexes 0 to 2, so index 46 is the 44th character returned by
                        // ChaveAcessoNFe. A shorter key makes this indexer throw, and the inner
                        // catch takes over with a partial file.
                        writer.WriteLine("\t\t\t<cDV>" + NFe[46] + "</cDV>");
                        writer.WriteLine("\t\t\t<tpAmb>" + tpAmb + "</tpAmb>");
                        writer.WriteLine("\t\t\t<finNFe>" + ide[12] + "</finNFe>");
                        writer.WriteLine("\t\t\t<indFinal>" + ide[14] + "</indFinal>");
                        writer.WriteLine("\t\t\t<indPres>" + ide[26] + "</indPres>");
                        // procEmi is written as 0 on every note; no input position feeds it.
                        writer.WriteLine("\t\t\t<procEmi>0</procEmi>");
                        writer.WriteLine("          <verProc>" + ide[27] + "</verProc>");
                        // References are written only when ide[13], ide[24] or ide[35] has text.
                        // The branches are tried in a fixed order and only one kind is emitted:
                        // ide[24] first, then ide[35], then ide[13] either as access keys or as
                        // coupon numbers. A call with both ide[24] and ide[13] filled gets only
                        // the ide[24] references.
                        if (!string.IsNullOrEmpty(ide[13]) || !string.IsNullOrEmpty(ide[24]) || !string.IsNullOrEmpty(ide[35]))
                        {
                            if (!string.IsNullOrEmpty(ide[24]))
                            {
                                // Six parallel semicolon lists, indexed by position in ide[24].
                                // Each must have at least as many entries as NFemNumero, or the
                                // lookup throws. Example: ide[24] = "10;11" with ide[19] = "35;35"
                                // and matching lists in 20 to 23 yields two NFref blocks, one for
                                // each number.
                                string[] NFemUF = ide[19].Split(';');
                                string[] NFemAAMM = ide[20].Split(';');
                                string[] NFemCNPJ = ide[21].Split(';');
                                string[] NFemMod = ide[22].Split(';');
                                string[] NFemSerie = ide[23].Split(';');
                                string[] NFemNumero = ide[24].Split(';');
                                for (int i = 0; i < NFemNumero.Length; i++)
                                {
                                    // Each reference gets its own NFref wrapper, so two numbers
                                    // give two NFref elements rather than two refNF elements
                                    // inside one NFref.
                                    writer.WriteLine("<NFref>");
                                    writer.WriteLine("      <refNF>");
                                    writer.WriteLine("       <cUF>" + NFemUF[i] + "</cUF>");
                                    writer.WriteLine("       <AAMM>" + NFemAAMM[i] + "</AAMM>");
                                    writer.WriteLine("       <CNPJ>" + NFemCNPJ[i] + "</CNPJ>");
                                    writer.WriteLine("       <mod>" + NFemMod[i] + "</mod>");
                                    writer.WriteLine("       <serie>" + NFemSerie[i] + "</serie>");
                                    writer.WriteLine("       <nNF>" + NFemNumero[i] + "</nNF>");
                                    writer.WriteLine("      </refNF>");
                                    writer.WriteLine("</NFref>");
                                }
                            }
                            else if (!string.IsNullOrEmpty(ide[35]))
                            {
                                // Parallel lists for the refNFP references. The loop count comes
                                // from ide[35]. cUF, AAMM, IE, model, series and number are read
                                // unconditionally and must be at least that long. CNPJ, CPF and
                                // the CT-e key are guarded by a length test and an empty check, so
                                // shorter or blank lists just omit those elements.
                                string[] rural_cUF = ide[28].Split(';');
                                string[] rural_AAMM = ide[29].Split(';');
                                string[] rural_CNPJ = ide[30].Split(';');
                                string[] rural_CPF = ide[31].Split(';');
                                string[] rural_IE = ide[32].Split(';');
                                string[] rural_Mod = ide[33].Split(';');
                                string[] rural_Serie = ide[34].Split(';');
                                string[] rural_Numero = ide[35].Split(';');
                                string[] cte_refcte = ide[36].Split(';');
                                for (int i = 0; i < rural_Numero.Length; i++)
                                {
                                    writer.WriteLine("<NFref>");
                                    writer.WriteLine("      <refNFP>");
                                    writer.WriteLine("        <cUF>" + rural_cUF[i] + "</cUF>");
                                    writer.WriteLine("        <AAMM>" + rural_AAMM[i] + "</AAMM>");
                                    // The CNPJ and CPF checks are independent. A position filled
                                    // in both lists writes both elements, and a position filled in
                                    // neither writes neither.
                                    if (i < rural_CNPJ.Length && !string.IsNullOrEmpty(rural_CNPJ[i])) writer.WriteLine("        <CNPJ>" + rural_CNPJ[i] + "</CNPJ>");
                                    if (i < rural_CPF.Length && !string.IsNullOrEmpty(rural_CPF[i])) writer.WriteLine("        <CPF>" + rural_CPF[i] + "</CPF>");
                                    writer.WriteLine("        <IE>" + rural_IE[i] + "</IE>");
                                    writer.WriteLine("        <mod>" + rural_Mod[i] + "</mod>");
                                    writer.WriteLine("        <serie>" + rural_Serie[i] + "</serie>");
                                    writer.WriteLine("        <nNF>" + rural_Numero[i] + "</nNF>");
                                    // refCTe is written inside refNFP, after nNF, whenever the
                                    // matching entry of ide[36] has text.
                                    if (i < cte_refcte.Length && !string.IsNullOrEmpty(cte_refcte[i])) writer.WriteLine("        <refCTe>" + cte_refcte[i] + "</refCTe>");
                                    writer.WriteLine("      </refNFP>");
                                    writer.WriteLine("</NFref>");
                                }
                            }
                            else if (ide[13].Length > 40)
                            {
                                // Each semicolon entry becomes its own NFref. An empty entry, such
                                // as the one after a trailing semicolon, still produces an empty
                                // refNFe element.
                                string[] strrefNFe = ide[13].Split(';');
                                for (int i = 0; i < strrefNFe.Length; i++)
                                {
                                    writer.WriteLine("<NFref>");
                                    writer.WriteLine("       <refNFe>" + strrefNFe[i] + "</refNFe>");
                                    writer.WriteLine("</NFref>");
                                }
                            }
                            else
                            {
                                // In this branch ide[13] supplies the COO numbers and drives the
                                // loop, while ide[17] and ide[18] give the model and ECF number at
                                // the same position. Both must have at least as many entries as
                                // ide[13].
                                string[] strrefECFmod = ide[17].Split(';');
                                string[] strrefECFnECF = ide[18].Split(';');
                                string[] strrefECFnCOO = ide[13].Split(';');
                                for (int i = 0; i < strrefECFnCOO.Length; i++)
                                {
                                    writer.WriteLine("<NFref>");
                                    writer.WriteLine("      <refECF>");
                                    writer.WriteLine("        <mod>" + strrefECFmod[i] + "</mod>");
                                    writer.WriteLine("        <nECF>" + strrefECFnECF[i] + "</nECF>");
                                    writer.WriteLine("        <nCOO>" + strrefECFnCOO[i] + "</nCOO>");
                                    writer.WriteLine("      </refECF>");
                                    writer.WriteLine("</NFref>");
                                }
                            }
                        }
                        // dhCont and xJust come after all references and before the closing ide
                        // tag, and each is written only when its value has text. xJust is trimmed
                        // before LimpaTexto.
                        if (!string.IsNullOrEmpty(ide[15])) writer.WriteLine("      <dhCont>" + ide[15] + "</dhCont>");
                        if (!string.IsNullOrEmpty(ide[16])) writer.WriteLine("      <xJust>" + util.LimpaTexto(ide[16].Trim()) + "</xJust>");
                        writer.WriteLine("\t\t</ide>");
                        writer.WriteLine("\t\t<emit>");
                        // The emitter CNPJ is the registry value already used for the access key,
                        // not an entry of emit. Here it goes through LimpaTexto, while
                        // ChaveAcessoNFe received it raw.
                        writer.WriteLine("\t\t\t<CNPJ>" + util.LimpaTexto(key.GetValue("CNPJ").ToString()) + "</CNPJ>");
                        writer.WriteLine("\t\t\t<xNome>" + util.CortaTexto(util.LimpaTexto(emit[0]), 60) + "</xNome>");
                        // xFant is passed to CortaTexto with 60 and then escaped.
                        // SecurityElement.Escape replaces <, >, &, quotes and apostrophes with
                        // entities, so the escaped text can grow past 60: "A&B" becomes "A&amp;B".
                        writer.WriteLine("\t\t\t<xFant>" + System.Security.SecurityElement.Escape(util.CortaTexto(emit[1], 60)) + "</xFant>");
                        writer.WriteLine("\t\t\t\t<enderEmit>");
                        writer.WriteLine("\t\t\t\t\t<xLgr>" + util.CortaTexto(util.LimpaTexto(emit[2]), 60) + "</xLgr>");
                        // An empty street number is written as 0, so nro always has content. The
                        // recipient, pickup and delivery addresses apply the same rule.
                        if (emit[3] == string.Empty) writer.WriteLine("\t\t\t\t\t<nro>0</nro>"); else writer.WriteLine("\t\t\t\t\t<nro>" + emit[3] + "</nro>");
                        // The emitter complement is copied as received, with no LimpaTexto and no
                        // length argument.
                        if (emit[4] != string.Empty) writer.WriteLine("\t\t\t\t\t<xCpl>" + emit[4] + "</xCpl>");
                        writer.WriteLine("\t\t\t\t\t<xBairro>" + util.CortaTexto(util.LimpaTexto(emit[5]), 60) + "</xBairro>");
                        writer.WriteLine("\t\t\t\t\t<cMun>" + emit[6] + "</cMun>");
                        writer.WriteLine("\t\t\t\t\t<xMun>" + util.CortaTexto(util.LimpaTexto(emit[7]), 60) + "</xMun>");
                        // The emitter UF is the registry value UnidadeFederada, the same one
                        // converted for cUF.
                        writer.WriteLine("\t\t\t\t\t<UF>" + key.GetValue("UnidadeFederada") + "</UF>");
                        // The CEP is cleaned, then every space is removed and the result trimmed.
                        // The element is always written, even when emit[8] is empty.
                        writer.WriteLine("\t\t\t\t\t<CEP>" + util.LimpaTexto(emit[8]).Replace(" ", string.Empty).Trim() + "</CEP>");
                        // Country code and name for the emitter are fixed literals and ignore the
                        // input arrays.
                        writer.WriteLine("\t\t\t\t\t<cPais>1058</cPais>");
                        writer.WriteLine("\t\t\t\t\t<xPais>BRASIL</xPais>");
                        // The phone is written only when emit[9] is not empty. It is cleaned,
                        // passed to CortaTextoEsquerda with 12, and then stripped of spaces.
                        if (emit[9] != string.Empty) writer.WriteLine("\t\t\t\t\t<fone>" + util.CortaTextoEsquerda(util.LimpaTexto(emit[9]), 12).Replace(" ", string.Empty) + "</fone>");
                        writer.WriteLine("\t\t\t\t</enderEmit>");
                        // IE is always written, and emit[10] must be present even when empty.
                        writer.WriteLine("\t\t\t<IE>" + util.LimpaTexto(emit[10]).Replace(" ", string.Empty) + "</IE>");
                        // IEST (emit[13]) is written before IM. CNAE is written only inside the IM
                        // branch, so an emit[12] given without emit[11] is dropped.
                        if (emit[13] != string.Empty) writer.WriteLine("\t\t\t<IEST>" + util.LimpaTexto(emit[13]) + "</IEST>");
                        if (emit[11] != string.Empty)
                        {
                            writer.WriteLine("\t\t\t<IM>" + util.LimpaTexto(emit[11]).Replace(" ", string.Empty) + "</IM>");
                            if (emit[12] != string.Empty) writer.WriteLine("\t\t\t<CNAE>" + util.LimpaTexto(emit[12]).Replace(" ", string.Empty) + "</CNAE>");
                        }
                        // CRT is always written, so emit needs at least 15 entries.
                        writer.WriteLine("\t\t\t<CRT>" + util.LimpaTexto(emit[14]) + "</CRT>");
                        writer.WriteLine("\t\t</emit>");

                        writer.WriteLine("\t\t<dest>");
                        // The recipient identifier depends on the UF. When dest[8] is EX in any
                        // letter case, idEstrangeiro is written from dest[38]. Otherwise the
                        // cleaned dest[0] becomes a CNPJ when longer than 11 characters and a CPF
                        // otherwise: a 14-digit value goes to CNPJ, an 11-digit value to CPF, and
                        // an empty one writes an empty CPF element.
                        if (dest[8].ToUpper() == "EX")
                        {
                            writer.WriteLine("          <idEstrangeiro>" + dest[38] + "</idEstrangeiro>");
                        }
                        else
                        {
                            if (util.LimpaTexto(dest[0]).Length > 11) writer.WriteLine("          <CNPJ>" + util.LimpaTexto(dest[0]) + "</CNPJ>");
                            else writer.WriteLine("          <CPF>" + util.LimpaTexto(dest[0]) + "</CPF>");
                        }
                        // In environment "2" the recipient name is replaced by a fixed text,
                        // whatever dest[1] holds. Any other environment value writes the cleaned
                        // name passed to CortaTexto with 60.
                        if (tpAmb == "2") writer.WriteLine("\t\t\t<xNome>NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL</xNome>");
                        else writer.WriteLine("\t\t\t<xNome>" + util.CortaTexto(util.LimpaTexto(dest[1]), 60) + "</xNome>");
                        writer.WriteLine("\t\t\t\t<enderDest>");
                        writer.WriteLine("\t\t\t\t\t<xLgr>" + util.CortaTexto(util.LimpaTexto(dest[2]), 60) + "</xLgr>");
                        if (dest[3] == string.Empty) writer.WriteLine("\t\t\t\t\t<nro>0</nro>"); else writer.WriteLine("\t\t\t\t\t<nro>" + dest[3] + "</nro>");
                        // The recipient complement is tested after Trim, so a blank-only value is
                        // omitted. Unlike the emitter complement, it is cleaned and passed to
                        // CortaTexto with 60.
                        if (dest[4].Trim() != string.Empty) writer.WriteLine("\t\t\t\t\t<xCpl>" + util.CortaTexto(util.LimpaTexto(dest[4]), 60) + "</xCpl>");
                        writer.WriteLine("\t\t\t\t\t<xBairro>" + util.CortaTexto(util.LimpaTexto(dest[5]), 60) + "</xBairro>");
                        writer.WriteLine("\t\t\t\t\t<cMun>" + dest[6] + "</cMun>");
                        // xMun and UF of the recipient are copied as received, without LimpaTexto.
                        writer.WriteLine("\t\t\t\t\t<xMun>" + dest[7] + "</xMun>");
                        writer.WriteLine("\t\t\t\t\t<UF>" + dest[8] + "</UF>");
                        // Unlike the emitter's, the recipient CEP is optional: an empty dest[9]
                        // omits it.
                        if (dest[9] != string.Empty) writer.WriteLine("\t\t\t\t\t<CEP>" + util.LimpaTexto(dest[9]).Trim().Replace(" ", string.Empty) + "</CEP>");
                        // cPais and xPais come from dest[10] and dest[11] and are always written.
                        // The emitter's country, by contrast, is fixed.
                        writer.WriteLine("\t\t\t\t\t<cPais>" + dest[10] + "</cPais>");
                        writer.WriteLine("\t\t\t\t\t<xPais>" + dest[11] + "</xPais>");
                        // The emptiness test runs on the cleaned phone, so a value that cleans
                        // down to nothing is omitted.
                        if (util.LimpaTexto(dest[12]) != string.Empty) writer.WriteLine("\t\t\t\t\t<fone>" + util.CortaTextoEsquerda(util.LimpaTexto(dest[12]), 12).Replace(" ", string.Empty) + "</fone>");
                        writer.WriteLine("\t\t\t\t</enderDest>");
                        // indIEDest is always written. IE follows only when dest[13] has text and
                        // indIEDest is not "2", so an IE sent with indicator "2" is dropped.
                        writer.WriteLine("\t\t\t\t\t<indIEDest>" + dest[37] + "</indIEDest>");
                        if (!string.IsNullOrEmpty(dest[13]) && dest[37] != "2")
                        {
                            writer.WriteLine("\t\t\t<IE>" + dest[13] + "</IE>");
                        }
                        // ISUF has its spaces removed. IM comes from dest[40], so dest must hold
                        // at least 41 entries whenever this line is reached.
                        if (!string.IsNullOrEmpty(dest[14])) writer.WriteLine("\t\t\t<ISUF>" + dest[14].Replace(" ", string.Empty) + "</ISUF>");
                        if (!string.IsNullOrEmpty(dest[40])) writer.WriteLine("          <IM>" + util.LimpaTexto(dest[40]) + "</IM>");
                        // The e-mail is passed to CortaTexto with 60 but not cleaned or escaped.
                        if (!string.IsNullOrEmpty(dest[20])) writer.WriteLine("\t\t\t<email>" + util.CortaTexto(dest[20], 60) + "</email>");
                        writer.WriteLine("\t\t</dest>");
                        // A pickup address is written only when its street dest[22] has text. Its
                        // CNPJ or CPF is chosen by the same 11-character rule as the recipient.
                        // Both this block and the delivery block below come after the closing dest
                        // tag and before autXML.
                        if (!string.IsNullOrEmpty(dest[22]))
                        {
                            writer.WriteLine("\t\t<retirada>");
                            if (util.LimpaTexto(dest[21]).Length > 11) writer.WriteLine("\t\t\t<CNPJ>" + util.LimpaTexto(dest[21]) + "</CNPJ>");
                            else writer.WriteLine("\t\t\t<CPF>" + util.LimpaTexto(dest[21]) + "</CPF>");

                            writer.WriteLine("\t\t\t\t\t<xLgr>" + util.CortaTexto(util.LimpaTexto(dest[22]), 60) + "</xLgr>");
                            // Like the main addresses, an empty number becomes 0. Here the test is
                            // IsNullOrEmpty, so null is treated the same way.
                            if (string.IsNullOrEmpty(dest[23])) writer.WriteLine("\t\t\t\t\t<nro>0</nro>"); else writer.WriteLine("\t\t\t\t\t<nro>" + dest[23] + "</nro>");
                            if (!string.IsNullOrEmpty(dest[24])) writer.WriteLine("\t\t\t\t\t<xCpl>" + util.CortaTexto(util.LimpaTexto(dest[24]), 60) + "</xCpl>");
                            writer.WriteLine("\t\t\t\t\t<xBairro>" + util.CortaTexto(util.LimpaTexto(dest[25]), 60) + "</xBairro>");
                            writer.WriteLine("\t\t\t\t\t<cMun>" + dest[26] + "</cMun>");
                            writer.WriteLine("\t\t\t\t\t<xMun>" + dest[27] + "</xMun>");
                            writer.WriteLine("\t\t\t\t\t<UF>" + dest[28] + "</UF>");
                            writer.WriteLine("\t\t</retirada>");
                        }
                        // The delivery address mirrors the pickup block using dest[29] to
                        // dest[36], and is triggered by its street dest[30].
                        if (!string.IsNullOrEmpty(dest[30]))
                        {
                            writer.WriteLine("\t\t<entrega>");
                            if (util.LimpaTexto(dest[29]).Length > 11) writer.WriteLine("\t\t\t<CNPJ>" + util.LimpaTexto(dest[29]) + "</CNPJ>");
                            else writer.WriteLine("\t\t\t<CPF>" + util.LimpaTexto(dest[29]) + "</CPF>");
                            writer.WriteLine("\t\t\t\t\t<xLgr>" + util.CortaTexto(util.LimpaTexto(dest[30]), 60) + "</xLgr>");
                            if (string.IsNullOrEmpty(dest[31])) writer.WriteLine("\t\t\t\t\t<nro>0</nro>"); else writer.WriteLine("\t\t\t\t\t<nro>" + dest[31] + "</nro>");
                            if (!string.IsNullOrEmpty(dest[32])) writer.WriteLine("\t\t\t\t\t<xCpl>" + util.CortaTexto(util.LimpaTexto(dest[32]), 60) + "</xCpl>");
                            writer.WriteLine("\t\t\t\t\t<xBairro>" + util.CortaTexto(util.LimpaTexto(dest[33]), 60) + "</xBairro>");
                            writer.WriteLine("\t\t\t\t\t<cMun>" + dest[34] + "</cMun>");
                            writer.WriteLine("\t\t\t\t\t<xMun>" + dest[35] + "</xMun>");
                            writer.WriteLine("\t\t\t\t\t<UF>" + dest[36] + "</UF>");
                            writer.WriteLine("\t\t</entrega>");
                        }
                        // Authorized downloaders come from autXML[0] as a semicolon list of
                        // documents. Each entry gets its own autXML element, with CNPJ or CPF
                        // chosen by the 11-character rule. A 14-digit entry and an 11-digit entry
                        // give one CNPJ and one CPF. Only autXML[0] is read.
                        if (!string.IsNullOrEmpty(autXML[0]))
                        {
                            string[] aux = autXML[0].Split(';');
                            for (int i = 0; i < aux.Length; i++)
                            {
                                writer.WriteLine("\t\t<autXML>");
                                if (util.LimpaTexto(aux[i]).Length > 11) writer.WriteLine("\t\t\t<CNPJ>" + util.LimpaTexto(aux[i]) + "</CNPJ>");
                                else writer.WriteLine("\t\t\t<CPF>" + util.LimpaTexto(aux[i]) + "</CPF>");
                                writer.WriteLine("\t\t</autXML>");
                            }
                        }
                        // One det element per row of detProd, numbered from 1 (nItem = i + 1).
                        // Each row is read at fixed column indexes up to 154, so the second
                        // dimension must be at least 155. An array with no rows writes no det
                        // elements.
                        for (int i = 0; i < detProd.GetLength(0); i++)
                        {
                            writer.WriteLine("\t\t<det nItem=\"" + (i + 1) + "\">");
                            writer.WriteLine("\t\t\t<prod>");
                            writer.WriteLine("\t\t\t\t<cProd>" + detProd[i, 0] + "</cProd>");
                            // cEAN is kept only when its length is 8, 12, 13 or 14; any other
                            // length writes an empty element. Only the length is tested, so any
                            // text of those lengths passes unchanged. Column 10 follows the same
                            // rule for cEANTrib.
                            if (detProd[i, 1].Length == 8 || detProd[i, 1].Length == 12 || detProd[i, 1].Length == 13 || detProd[i, 1].Length == 14)
                                writer.WriteLine("\t\t\t\t<cEAN>" + detProd[i, 1] + "</cEAN>");
                            else writer.WriteLine("\t\t\t\t<cEAN></cEAN>");
                            // xProd is passed to CortaTexto with 120, trimmed and escaped.
                            // Entities added by escaping can take it past 120 characters.
                            writer.WriteLine("\t\t\t\t<xProd>" + System.Security.SecurityElement.Escape(util.CortaTexto(detProd[i, 2], 120).Trim()) + "</xProd>");
                            // NCM is cleaned and passed to CortaTexto with 8.
                            writer.WriteLine("\t\t\t\t<NCM>" + util.CortaTexto(util.LimpaTexto(detProd[i, 3]), 8) + "</NCM>");
                            // CEST (146) and NVE (109) are optional and go between NCM and EXTIPI.
                            if (!string.IsNullOrEmpty(detProd[i, 146])) writer.WriteLine("\t\t\t\t<CEST>" + detProd[i, 146] + "</CEST>");
                            if (!string.IsNullOrEmpty(detProd[i, 109])) writer.WriteLine("\t\t\t\t<NVE>" + util.LimpaTexto(detProd[i, 109]) + "</NVE>");
                            if (!string.IsNullOrEmpty(detProd[i, 4])) writer.WriteLine("\t\t\t\t<EXTIPI>" + detProd[i, 4] + "</EXTIPI>");
                            // CFOP is trimmed but not cleaned.
                            writer.WriteLine("\t\t\t\t<CFOP>" + detProd[i, 5].Trim() + "</CFOP>");
                            writer.WriteLine("\t\t\t\t<uCom>" + detProd[i, 6] + "</uCom>");
                            // FormataValor receives 4 for the commercial quantity, 10 for the unit
                            // value and 2 for the line total. qTrib and vUnTrib below use the same
                            // 4 and 10.
                            writer.WriteLine("\t\t\t\t<qCom>" + util.FormataValor(detProd[i, 7], 4) + "</qCom>");
                            writer.WriteLine("\t\t\t\t<vUnCom>" + util.FormataValor(detProd[i, 8], 10) + "</vUnCom>");
                            writer.WriteLine("\t\t\t\t<vProd>" + util.FormataValor(detProd[i, 9], 2) + "</vProd>");
                            if (detProd[i, 10].Length == 8 || detProd[i, 10].Length == 12 || detProd[i, 10].Length == 13 || detProd[i, 10].Length == 14)
                                writer.WriteLine("\t\t\t\t<cEANTrib>" + detProd[i, 10] + "</cEANTrib>");
                            else writer.WriteLine("\t\t\t\t<cEANTrib></cEANTrib>");
                            // uTrib is upper-cased, while uCom above is written as received.
                            writer.WriteLine("\t\t\t\t<uTrib>" + detProd[i, 11].ToUpper() + "</uTrib>");
                            writer.WriteLine("\t\t\t\t<qTrib>" + util.FormataValor(detProd[i, 12], 4) + "</qTrib>");
                            writer.WriteLine("\t\t\t\t<vUnTrib>" + util.FormataValor(detProd[i, 13], 10) + "</vUnTrib>");
                            if (!string.IsNullOrEmpty(detProd[i, 14])) if (Convert.ToDouble(detProd[i, 14]) > 0) writer.WriteLine("\t\t\t\t<vFrete>" + util.FormataValor(detProd[i, 14], 2) + "</vFrete>");
                            if (!string.IsNullOrEmpty(detProd[i, 15])) if (Convert.ToDouble(detProd[i, 15]) > 0) writer.WriteLine("\t\t\t\t<vSeg>" + util.FormataValor(detProd[i, 15], 2) + "</vSeg>");
                            if (!string.IsNullOrEmpty(detProd[i, 16])) if (Convert.ToDouble(detProd[i, 16]) > 0) writer.WriteLine("\t\t\t\t<vDesc>" + util.FormataValor(detProd[i, 16], 2) + "</vDesc>");
                            if (!string.IsNullOrEmpty(detProd[i, 86])) if (Convert.ToDouble(detProd[i, 86]) > 0) writer.WriteLine("\t\t\t\t<vOutro>" + util.FormataValor(detProd[i, 86], 2) + "</vOutro>");
                            // indTot from column 76 is always written, even when empty.
                            writer.WriteLine("\t\t\t\t<indTot>" + detProd[i, 76] + "</indTot>");
                            // An import declaration is written when nDI (column 60) has text.
                            // Columns 61 to 65, 107 and 108 are always read inside it; 133, 135
                            // and 136 are read depending on the transport and intermediary codes.
                            if (!string.IsNullOrEmpty(detProd[i, 60]))
                            {
                                writer.WriteLine("           <DI>");
                                writer.WriteLine("             <nDI>" + detProd[i, 60] + "</nDI>");
                                writer.WriteLine("             <dDI>" + detProd[i, 61] + "</dDI>");
                                writer.WriteLine("             <xLocDesemb>" + detProd[i, 62] + "</xLocDesemb>");
                                writer.WriteLine("             <UFDesemb>" + detProd[i, 63] + "</UFDesemb>");
                                writer.WriteLine("             <dDesemb>" + detProd[i, 64] + "</dDesemb>");
                                writer.WriteLine("             <tpViaTransp>" + detProd[i, 107] + "</tpViaTransp>");
                                // vAFRMM is written only when tpViaTransp equals "1". Any other
                                // code, empty included, omits it.
                                if (detProd[i, 107] == "1")
                                {
                                    writer.WriteLine("             <vAFRMM>" + detProd[i, 133] + "</vAFRMM>");
                                }
                                writer.WriteLine("             <tpIntermedio>" + detProd[i, 108] + "</tpIntermedio>");
                                // CNPJ and UFTerceiro are written for every tpIntermedio other
                                // than "1", including an empty one.
                                if (detProd[i, 108] != "1")
                                {
                                    writer.WriteLine("             <CNPJ>" + detProd[i, 135] + "</CNPJ>");
                                    writer.WriteLine("             <UFTerceiro>" + detProd[i, 136] + "</UFTerceiro>");
                                }
                                writer.WriteLine("             <cExportador>" + detProd[i, 65] + "</cExportador>");
                                // Additions come from four parallel semicolon lists. Positions
                                // whose number is empty are skipped; the others require the
                                // sequence, manufacturer and discount lists to reach that
                                // position. Example: column 66 = "1;;2" writes two adi blocks, for
                                // positions 0 and 2, so lists 67 to 69 need at least three
                                // entries.
                                string[] strAdicao = detProd[i, 66].Split(';');
                                string[] strSeqAdic = detProd[i, 67].Split(';');
                                string[] strFabricante = detProd[i, 68].Split(';');
                                string[] strDescDI = detProd[i, 69].Split(';');
                                for (int ii = 0; ii < strAdicao.Length; ii++)
                                    if (strAdicao[ii] != string.Empty)
                                    {
                                        writer.WriteLine("             \t<adi>");
                                        writer.WriteLine("               <nAdicao>" + strAdicao[ii] + "</nAdicao>");
                                        writer.WriteLine("               <nSeqAdic>" + strSeqAdic[ii] + "</nSeqAdic>");
                                        writer.WriteLine("               <cFabricante>" + strFabricante[ii] + "</cFabricante>");
                                        // vDescDI is optional for each addition and omitted when
                                        // its entry is empty.
                                        if (strDescDI[ii] != string.Empty) writer.WriteLine("               <vDescDI>" + strDescDI[ii] + "</vDescDI>");
                                        writer.WriteLine("             \t</adi>");
                                    }
                                // detExport (columns 110 to 113) is written inside DI, so it
                                // appears only when nDI has text. Its exportInd subgroup needs the
                                // key in column 111 and also reads nRE from 112 and the quantity
                                // from 113.
                                if (!string.IsNullOrEmpty(detProd[i, 110]))
                                {
                                    writer.WriteLine("             \t<detExport>");
                                    writer.WriteLine("               <nDraw>" + detProd[i, 110] + "</nDraw>");
                                    if (!string.IsNullOrEmpty(detProd[i, 111]))
                                    {
                                        writer.WriteLine("               <exportInd>");
                                        writer.WriteLine("                <nRE>" + detProd[i, 112] + "</nRE>");
                                        writer.WriteLine("                <chNFe>" + detProd[i, 111] + "</chNFe>");
                                        writer.WriteLine("                <qExport>" + detProd[i, 113] + "</qExport>");
                                        writer.WriteLine("               </exportInd>");
                                    }
                                    writer.WriteLine("             \t</detExport>");
                                }
                                writer.WriteLine("           </DI>");
                            }
                            // Order number, order item and FCI number are each optional and keep
                            // this order after the import block.
                            if (!string.IsNullOrEmpty(detProd[i, 83])) writer.WriteLine("            <xPed>" + detProd[i, 83] + "</xPed>");
                            if (!string.IsNullOrEmpty(detProd[i, 84])) writer.WriteLine("            <nItemPed>" + detProd[i, 84] + "</nItemPed>");
                            if (!string.IsNullOrEmpty(detProd[i, 105])) writer.WriteLine("             <nFCI>" + detProd[i, 105] + "</nFCI>");
                            // Medicine batches: column 71 sets the count, and columns 72 to 75
                            // must have at least as many entries. Each position becomes its own
                            // med element, with batch, quantity, dates and price copied as
                            // received.
                            if (!string.IsNullOrEmpty(detProd[i, 71]))
                            {
                                string[] strInfLote = detProd[i, 71].Split(';');
                                string[] strQLote = detProd[i, 72].Split(';');
                                string[] strFabricacaoLote = detProd[i, 73].Split(';');
                                string[] strValidadeLote = detProd[i, 74].Split(';');
                                string[] strPreco = detProd[i, 75].Split(';');

                                for (int j = 0; j < strInfLote.Length; j++)
                                {
                                    writer.WriteLine("           <med>");
                                    writer.WriteLine("            <nLote>" + strInfLote[j] + "</nLote>");
                                    writer.WriteLine("            <qLote>" + strQLote[j] + "</qLote>");
                                    writer.WriteLine("            <dFab>" + strFabricacaoLote[j] + "</dFab>");
                                    writer.WriteLine("            <dVal>" + strValidadeLote[j] + "</dVal>");
                                    writer.WriteLine("            <vPMC>" + strPreco[j] + "</vPMC>");
                                    writer.WriteLine("           </med>");
                                }
                            }
                            // Weapon data is a single set per item, triggered by tpArma in column
                            // 115. The other three columns are written even when empty.
                            if (!string.IsNullOrEmpty(detProd[i, 115]))
                            {
                                writer.WriteLine("           <arma>");
                                writer.WriteLine("            <tpArma>" + detProd[i, 115] + "</tpArma>");
                                writer.WriteLine("            <nSerie>" + detProd[i, 116] + "</nSerie>");
                                writer.WriteLine("            <nCano>" + detProd[i, 117] + "</nCano>");
                                writer.WriteLine("            <desc>" + detProd[i, 118] + "</desc>");
                                writer.WriteLine("           </arma>");
                            }
                            // Fuel data is triggered by cProdANP in column 92. pMixGN is always
                            // written for the one product code compared here, even when column 132
                            // is empty; for any other code it is written only when 132 has text.
                            // CODIF and qTemp compare with string.Empty, so only an empty string
                            // omits them, and UFCons is always written.
                            if (!string.IsNullOrEmpty(detProd[i, 92]))
                            {
                                writer.WriteLine("           <comb>");
                                writer.WriteLine("            <cProdANP>" + detProd[i, 92] + "</cProdANP>");
                                if (detProd[i, 92] == "210203001")
                                {
                                    writer.WriteLine("            <pMixGN>" + detProd[i, 132] + "</pMixGN>");
                                }
                                else if (!string.IsNullOrEmpty(detProd[i, 132]))
                                {
                                    writer.WriteLine("            <pMixGN>" + detProd[i, 132] + "</pMixGN>");
                                }
                                if (detProd[i, 93] != string.Empty) writer.WriteLine("            <CODIF>" + detProd[i, 93] + "</CODIF>");
                                if (detProd[i, 94] != string.Empty) writer.WriteLine("            <qTemp>" + detProd[i, 94] + "</qTemp>");
                                writer.WriteLine("            <UFCons>" + detProd[i, 95] + "</UFCons>");
                                writer.WriteLine("           </comb>");
                            }
                            if (!string.IsNullOrEmpty(detProd[i, 114]))
                            {
                                // nRECOPI is the last optional element before the closing prod
                                // tag.
                                writer.WriteLine("             <nRECOPI>" + detProd[i, 114] + "</nRECOPI>");
                            }
                            writer.WriteLine("\t\t\t</prod>");
                            writer.WriteLine("\t\t\t<imposto>");
                            // vTotTrib opens the imposto group when column 96 has text.
                            if (!string.IsNullOrEmpty(detProd[i, 96])) writer.WriteLine("\t\t\t<vTotTrib>" + util.FormataValor(detProd[i, 96], 2) + "</vTotTrib>");
                            // Column 43 picks the tax family. When it has text the item gets ISSQN
                            // and skips the whole ICMS, IPI and II section. When it is empty the
                            // item gets ICMS and, optionally, IPI and II. PIS and COFINS below are
                            // written in both cases.
                            if (!string.IsNullOrEmpty(detProd[i, 43]))
                            {
                                writer.WriteLine("     <ISSQN>");
                                // The ISSQN base, rate and value in columns 39 to 41 go through
                                // FormataValor with 2. The optional amounts in 119 to 123 are
                                // written exactly as received.
                                writer.WriteLine("      <vBC>" + util.FormataValor(detProd[i, 39], 2) + "</vBC>");
                                writer.WriteLine("      <vAliq>" + util.FormataValor(detProd[i, 40], 2) + "</vAliq>");
                                writer.WriteLine("      <vISSQN>" + util.FormataValor(detProd[i, 41], 2) + "</vISSQN>");
                                writer.WriteLine("      <cMunFG>" + detProd[i, 42] + "</cMunFG>");
                                writer.WriteLine("      <cListServ>" + detProd[i, 43] + "</cListServ>");
                                if (detProd[i, 119] != string.Empty) writer.WriteLine("      <vDeducao>" + detProd[i, 119] + "</vDeducao>");
                                if (detProd[i, 120] != string.Empty) writer.WriteLine("      <vOutro>" + detProd[i, 120] + "</vOutro>");
                                if (detProd[i, 121] != string.Empty) writer.WriteLine("      <vDescIncond>" + detProd[i, 121] + "</vDescIncond>");
                                if (detProd[i, 122] != string.Empty) writer.WriteLine("      <vDescCond>" + detProd[i, 122] + "</vDescCond>");
                                if (detProd[i, 123] != string.Empty) writer.WriteLine("      <vISSRet>" + detProd[i, 123] + "</vISSRet>");
                                // indISS (124) and indIncentivo (128) are always written; the
                                // other optional fields are omitted only for an empty string.
                                writer.WriteLine("      <indISS>" + detProd[i, 124] + "</indISS>");
                                if (detProd[i, 134] != string.Empty) writer.WriteLine("      <cServico>" + detProd[i, 134] + "</cServico>");
                                if (detProd[i, 125] != string.Empty) writer.WriteLine("      <cMun>" + detProd[i, 125] + "</cMun>");
                                if (detProd[i, 126] != string.Empty) writer.WriteLine("      <cPais>" + detProd[i, 126] + "</cPais>");
                                if (detProd[i, 127] != string.Empty) writer.WriteLine("      <nProcesso>" + detProd[i, 127] + "</nProcesso>");
                                writer.WriteLine("      <indIncentivo>" + detProd[i, 128] + "</indIncentivo>");
                                writer.WriteLine("     </ISSQN>");
                            }
                            else
                            {
                                // The ICMS group is chosen by column 18, which holds either a
                                // two-digit code written as CST or a three-digit code written as
                                // CSOSN. Matching is exact text comparison, so "0" or " 00" does
                                // not match "00". Any unmatched value, empty included, falls to
                                // the last branch and becomes ICMSSN102 with that value as CSOSN.
                                writer.WriteLine("\t\t\t\t<ICMS>");
                                if (detProd[i, 18] == "00")
                                {
                                    // ICMS00 is the plain case: origin 17, code 18, base mode 19,
                                    // then base, rate and value from 20 to 22, each passed to
                                    // FormataValor with 2.
                                    writer.WriteLine("\t\t\t\t\t<ICMS00>");
                                    writer.WriteLine("\t\t\t\t\t\t<orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("\t\t\t\t\t\t<CST>" + detProd[i, 18] + "</CST>");
                                    writer.WriteLine("\t\t\t\t\t\t<modBC>" + detProd[i, 19] + "</modBC>");
                                    writer.WriteLine("\t\t\t\t\t\t<vBC>" + util.FormataValor(detProd[i, 20], 2) + "</vBC>");
                                    writer.WriteLine("\t\t\t\t\t\t<pICMS>" + util.FormataValor(detProd[i, 21], 2) + "</pICMS>");
                                    writer.WriteLine("\t\t\t\t\t\t<vICMS>" + util.FormataValor(detProd[i, 22], 2) + "</vICMS>");
                                    writer.WriteLine("\t\t\t\t\t</ICMS00>");
                                }
                                else if (detProd[i, 18] == "10")
                                {
                                    // ICMS10 repeats the ICMS00 fields and adds the ST part from
                                    // columns 46 to 51. pMVAST and pRedBCST are optional and
                                    // written only when they parse above zero, with the same
                                    // culture-dependent parsing as the freight values.
                                    writer.WriteLine("      <ICMS10>");
                                    writer.WriteLine("\t\t\t<orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("\t\t\t<CST>" + detProd[i, 18] + "</CST>");
                                    writer.WriteLine("\t\t\t<modBC>" + detProd[i, 19] + "</modBC>");
                                    writer.WriteLine("\t\t\t<vBC>" + util.FormataValor(detProd[i, 20], 2) + "</vBC>");
                                    writer.WriteLine("\t\t\t<pICMS>" + util.FormataValor(detProd[i, 21], 2) + "</pICMS>");
                                    writer.WriteLine("\t\t\t<vICMS>" + util.FormataValor(detProd[i, 22], 2) + "</vICMS>");
                                    writer.WriteLine("\t\t\t<modBCST>" + detProd[i, 46] + "</modBCST>");
                                    if (!string.IsNullOrEmpty(detProd[i, 47])) if (Convert.ToDouble(detProd[i, 47]) > 0) writer.WriteLine("\t\t\t<pMVAST>" + util.FormataValor(detProd[i, 47], 2) + "</pMVAST>");
                                    if (!string.IsNullOrEmpty(detProd[i, 48])) if (Convert.ToDouble(detProd[i, 48]) > 0) writer.WriteLine("\t\t\t<pRedBCST>" + util.FormataValor(detProd[i, 48], 2) + "</pRedBCST>");
                                    writer.WriteLine("\t\t\t<vBCST>" + util.FormataValor(detProd[i, 49], 2) + "</vBCST>");
                                    writer.WriteLine("\t\t\t<pICMSST>" + util.FormataValor(detProd[i, 50], 2) + "</pICMSST>");
                                    writer.WriteLine("\t\t\t<vICMSST>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSST>");
                                    writer.WriteLine("      </ICMS10>");
                                }
                                else if (detProd[i, 18] == "20")
                                {
                                    // ICMS20 writes pRedBC (52) before vBC. The relief pair
                                    // vICMSDeson (106) and motDesICMS (85) is written together,
                                    // here only when 106 is neither null nor empty.
                                    writer.WriteLine("      <ICMS20>");
                                    writer.WriteLine("       <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("       <CST>" + detProd[i, 18] + "</CST>");
                                    writer.WriteLine("       <modBC>" + detProd[i, 19] + "</modBC>");
                                    writer.WriteLine("       <pRedBC>" + util.FormataValor(detProd[i, 52], 2) + "</pRedBC>");
                                    writer.WriteLine("       <vBC>" + util.FormataValor(detProd[i, 20], 2) + "</vBC>");
                                    writer.WriteLine("       <pICMS>" + util.FormataValor(detProd[i, 21], 2) + "</pICMS>");
                                    writer.WriteLine("       <vICMS>" + util.FormataValor(detProd[i, 22], 2) + "</vICMS>");
                                    if (!string.IsNullOrEmpty(detProd[i, 106]))
                                    {
                                        writer.WriteLine("       <vICMSDeson>" + util.FormataValor(detProd[i, 106], 2) + "</vICMSDeson>");
                                        writer.WriteLine("       <motDesICMS>" + detProd[i, 85] + "</motDesICMS>");
                                    }
                                    writer.WriteLine("      </ICMS20>");
                                }
                                else if (detProd[i, 18] == "30")
                                {
                                    // ICMS30 has no own ICMS base, only the ST fields, followed by
                                    // the same optional relief pair.
                                    writer.WriteLine("      <ICMS30>");
                                    writer.WriteLine("       <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("       <CST>" + detProd[i, 18] + "</CST>");
                                    writer.WriteLine("       <modBCST>" + detProd[i, 46] + "</modBCST>");
                                    if (!string.IsNullOrEmpty(detProd[i, 47])) if (Convert.ToDouble(detProd[i, 47]) > 0) writer.WriteLine("\t\t\t<pMVAST>" + util.FormataValor(detProd[i, 47], 2) + "</pMVAST>");
                                    if (!string.IsNullOrEmpty(detProd[i, 48])) if (Convert.ToDouble(detProd[i, 48]) > 0) writer.WriteLine("\t\t\t<pRedBCST>" + util.FormataValor(detProd[i, 48], 2) + "</pRedBCST>");
                                    writer.WriteLine("       <vBCST>" + util.FormataValor(detProd[i, 49], 2) + "</vBCST>");
                                    writer.WriteLine("       <pICMSST>" + util.FormataValor(detProd[i, 50], 2) + "</pICMSST>");
                                    writer.WriteLine("       <vICMSST>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSST>");
                                    // From here on the relief pair is tested with != string.Empty,
                                    // so a null column 106 counts as present and writes both
                                    // elements, unlike the IsNullOrEmpty test in ICMS20.
                                    if (detProd[i, 106] != string.Empty)
                                    {
                                        writer.WriteLine("       <vICMSDeson>" + util.FormataValor(detProd[i, 106], 2) + "</vICMSDeson>");
                                        writer.WriteLine("       <motDesICMS>" + detProd[i, 85] + "</motDesICMS>");
                                    }
                                    writer.WriteLine("      </ICMS30>");
                                }
                                else if (detProd[i, 18] == "40" || detProd[i, 18] == "41" || detProd[i, 18] == "50")
                                {
                                    // Codes 40, 41 and 50 share one group and keep their own value
                                    // in the CST element.
                                    writer.WriteLine("      <ICMS40>");
                                    writer.WriteLine("       <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("       <CST>" + detProd[i, 18] + "</CST>");
                                    if (detProd[i, 106] != string.Empty)
                                    {
                                        writer.WriteLine("       <vICMSDeson>" + util.FormataValor(detProd[i, 106], 2) + "</vICMSDeson>");
                                        writer.WriteLine("       <motDesICMS>" + detProd[i, 85] + "</motDesICMS>");
                                    }
                                    writer.WriteLine("      </ICMS40>");
                                }
                                else if (detProd[i, 18] == "51")
                                {
                                    // ICMS51 writes each field only when its column is not empty,
                                    // including the values in 137 to 139. vICMS (22) comes last,
                                    // after them.
                                    writer.WriteLine("      <ICMS51>");
                                    writer.WriteLine("       <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("       <CST>" + detProd[i, 18] + "</CST>");
                                    if (detProd[i, 19] != string.Empty) writer.WriteLine("       <modBC>" + detProd[i, 19] + "</modBC>");
                                    if (detProd[i, 52] != string.Empty) writer.WriteLine("       <pRedBC>" + util.FormataValor(detProd[i, 52], 2) + "</pRedBC>");
                                    if (detProd[i, 20] != string.Empty) writer.WriteLine("       <vBC>" + util.FormataValor(detProd[i, 20], 2) + "</vBC>");
                                    if (detProd[i, 21] != string.Empty) writer.WriteLine("       <pICMS>" + util.FormataValor(detProd[i, 21], 2) + "</pICMS>");
                                    if (detProd[i, 137] != string.Empty) writer.WriteLine("       <vICMSOp>" + util.FormataValor(detProd[i, 137], 2) + "</vICMSOp>");
                                    if (detProd[i, 138] != string.Empty) writer.WriteLine("       <pDif>" + util.FormataValor(detProd[i, 138], 2) + "</pDif>");
                                    if (detProd[i, 139] != string.Empty) writer.WriteLine("       <vICMSDif >" + util.FormataValor(detProd[i, 139], 2) + "</vICMSDif >");
                                    if (detProd[i, 22] != string.Empty) writer.WriteLine("       <vICMS>" + util.FormataValor(detProd[i, 22], 2) + "</vICMS>");
                                    writer.WriteLine("      </ICMS51>");
                                }
                                else if (detProd[i, 18] == "60")
                                {
                                    // ICMS60 reuses the ST base and value columns 49 and 51 as the
                                    // previously withheld amounts. ICMSSN500 and the ICMSST group
                                    // below read the same pair.
                                    writer.WriteLine("      <ICMS60>");
                                    writer.WriteLine("       <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("       <CST>" + detProd[i, 18] + "</CST>");
                                    writer.WriteLine("       <vBCSTRet>" + util.FormataValor(detProd[i, 49], 2) + "</vBCSTRet>");
                                    writer.WriteLine("       <vICMSSTRet>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSSTRet>");
                                    writer.WriteLine("      </ICMS60>");
                                }
                                else if (detProd[i, 18] == "70")
                                {
                                    // ICMS70 combines the ICMS20 fields, pRedBC included, with the
                                    // ICMS10 ST fields and the optional relief pair.
                                    writer.WriteLine("      <ICMS70>");
                                    writer.WriteLine("       <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("       <CST>" + detProd[i, 18] + "</CST>");
                                    writer.WriteLine("       <modBC>" + detProd[i, 19] + "</modBC>");
                                    writer.WriteLine("       <pRedBC>" + util.FormataValor(detProd[i, 52], 2) + "</pRedBC>");
                                    writer.WriteLine("       <vBC>" + util.FormataValor(detProd[i, 20], 2) + "</vBC>");
                                    writer.WriteLine("       <pICMS>" + util.FormataValor(detProd[i, 21], 2) + "</pICMS>");
                                    writer.WriteLine("       <vICMS>" + util.FormataValor(detProd[i, 22], 2) + "</vICMS>");
                                    writer.WriteLine("       <modBCST>" + detProd[i, 46] + "</modBCST>");
                                    if (detProd[i, 47] != string.Empty) if (Convert.ToDouble(detProd[i, 47]) > 0) writer.WriteLine("\t\t\t<pMVAST>" + util.FormataValor(detProd[i, 47], 2) + "</pMVAST>");
                                    if (detProd[i, 48] != string.Empty) if (Convert.ToDouble(detProd[i, 48]) > 0) writer.WriteLine("\t\t\t<pRedBCST>" + util.FormataValor(detProd[i, 48], 2) + "</pRedBCST>");
                                    writer.WriteLine("       <vBCST>" + util.FormataValor(detProd[i, 49], 2) + "</vBCST>");
                                    writer.WriteLine("       <pICMSST>" + util.FormataValor(detProd[i, 50], 2) + "</pICMSST>");
                                    writer.WriteLine("       <vICMSST>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSST>");
                                    if (detProd[i, 106] != string.Empty)
                                    {
                                        writer.WriteLine("       <vICMSDeson>" + util.FormataValor(detProd[i, 106], 2) + "</vICMSDeson>");
                                        writer.WriteLine("       <motDesICMS>" + detProd[i, 85] + "</motDesICMS>");
                                    }
                                    writer.WriteLine("      </ICMS70>");
                                }
                                else if (detProd[i, 18] == "90")
                                {
                                    // ICMS90 writes every field only when its column is not empty.
                                    // With only origin and code filled, the group holds just those
                                    // two elements.
                                    writer.WriteLine("      <ICMS90>");
                                    writer.WriteLine("       <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("       <CST>" + detProd[i, 18] + "</CST>");
                                    if (detProd[i, 19] != string.Empty) writer.WriteLine("       <modBC>" + detProd[i, 19] + "</modBC>");
                                    if (detProd[i, 20] != string.Empty) writer.WriteLine("       <vBC>" + util.FormataValor(detProd[i, 20], 2) + "</vBC>");
                                    if (detProd[i, 21] != string.Empty) writer.WriteLine("       <pICMS>" + util.FormataValor(detProd[i, 21], 2) + "</pICMS>");
                                    if (detProd[i, 22] != string.Empty) writer.WriteLine("       <vICMS>" + util.FormataValor(detProd[i, 22], 2) + "</vICMS>");
                                    if (detProd[i, 46] != string.Empty) writer.WriteLine("       <modBCST>" + detProd[i, 46] + "</modBCST>");
                                    if (detProd[i, 47] != string.Empty) if (Convert.ToDouble(detProd[i, 47]) > 0) writer.WriteLine("\t\t\t<pMVAST>" + util.FormataValor(detProd[i, 47], 2) + "</pMVAST>");
                                    if (detProd[i, 48] != string.Empty) if (Convert.ToDouble(detProd[i, 48]) > 0) writer.WriteLine("\t\t\t<pRedBCST>" + util.FormataValor(detProd[i, 48], 2) + "</pRedBCST>");
                                    if (detProd[i, 49] != string.Empty) writer.WriteLine("       <vBCST>" + util.FormataValor(detProd[i, 49], 2) + "</vBCST>");
                                    if (detProd[i, 50] != string.Empty) writer.WriteLine("       <pICMSST>" + util.FormataValor(detProd[i, 50], 2) + "</pICMSST>");
                                    if (detProd[i, 51] != string.Empty) writer.WriteLine("       <vICMSST>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSST>");
                                    if (detProd[i, 106] != string.Empty)
                                    {
                                        writer.WriteLine("       <vICMSDeson>" + util.FormataValor(detProd[i, 106], 2) + "</vICMSDeson>");
                                        writer.WriteLine("       <motDesICMS>" + detProd[i, 85] + "</motDesICMS>");
                                    }
                                    writer.WriteLine("      </ICMS90>");
                                }
                                else if (detProd[i, 18] == "101")
                                {
                                    // CSOSN 101 writes the literal 101, not column 18, plus the
                                    // credit rate and value from columns 80 and 81.
                                    writer.WriteLine("      <ICMSSN101>");

                                    writer.WriteLine("      <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("      <CSOSN>101</CSOSN>");
                                    writer.WriteLine("      <pCredSN>" + util.FormataValor(detProd[i, 80], 2) + "</pCredSN>");
                                    writer.WriteLine("      <vCredICMSSN>" + util.FormataValor(detProd[i, 81], 2) + "</vCredICMSSN>");

                                    writer.WriteLine("      </ICMSSN101>");
                                }
                                else if (detProd[i, 18] == "102" || detProd[i, 18] == "103" || detProd[i, 18] == "300" || detProd[i, 18] == "400")
                                {
                                    // CSOSNs 102, 103, 300 and 400 share one group that carries
                                    // only origin and code.
                                    writer.WriteLine("      <ICMSSN102>");

                                    writer.WriteLine("      <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("      <CSOSN>" + detProd[i, 18] + "</CSOSN>");

                                    writer.WriteLine("      </ICMSSN102>");
                                }
                                else if (detProd[i, 18] == "201")
                                {
                                    // CSOSN 201 combines the ST fields from 46 to 51 with the
                                    // credit fields 80 and 81; CSOSNs 202 and 203 below have the
                                    // same ST fields without the credit.
                                    writer.WriteLine("      <ICMSSN201>");

                                    writer.WriteLine("      <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("      <CSOSN>201</CSOSN>");
                                    writer.WriteLine("      <modBCST>" + detProd[i, 46] + "</modBCST>");
                                    if (detProd[i, 47] != string.Empty) if (Convert.ToDouble(detProd[i, 47]) > 0) writer.WriteLine("\t\t\t<pMVAST>" + util.FormataValor(detProd[i, 47], 2) + "</pMVAST>");
                                    if (detProd[i, 48] != string.Empty) if (Convert.ToDouble(detProd[i, 48]) > 0) writer.WriteLine("\t\t\t<pRedBCST>" + util.FormataValor(detProd[i, 48], 2) + "</pRedBCST>");
                                    writer.WriteLine("      <vBCST>" + util.FormataValor(detProd[i, 49], 2) + "</vBCST>");
                                    writer.WriteLine("      <pICMSST>" + util.FormataValor(detProd[i, 50], 2) + "</pICMSST>");
                                    writer.WriteLine("      <vICMSST>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSST>");
                                    writer.WriteLine("      <pCredSN>" + util.FormataValor(detProd[i, 80], 2) + "</pCredSN>");
                                    writer.WriteLine("      <vCredICMSSN>" + util.FormataValor(detProd[i, 81], 2) + "</vCredICMSSN>");

                                    writer.WriteLine("      </ICMSSN201>");
                                }
                                else if (detProd[i, 18] == "202" || detProd[i, 18] == "203")
                                {
                                    writer.WriteLine("      <ICMSSN202>");

                                    writer.WriteLine("        <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("        <CSOSN>" + detProd[i, 18] + "</CSOSN>");
                                    writer.WriteLine("        <modBCST>" + detProd[i, 46] + "</modBCST>");
                                    if (detProd[i, 47] != string.Empty) if (Convert.ToDouble(detProd[i, 47]) > 0) writer.WriteLine("\t\t\t<pMVAST>" + util.FormataValor(detProd[i, 47], 2) + "</pMVAST>");
                                    if (detProd[i, 48] != string.Empty) if (Convert.ToDouble(detProd[i, 48]) > 0) writer.WriteLine("\t\t\t<pRedBCST>" + util.FormataValor(detProd[i, 48], 2) + "</pRedBCST>");
                                    writer.WriteLine("        <vBCST>" + util.FormataValor(detProd[i, 49], 2) + "</vBCST>");
                                    writer.WriteLine("        <pICMSST>" + util.FormataValor(detProd[i, 50], 2) + "</pICMSST>");
                                    writer.WriteLine("        <vICMSST>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSST>");

                                    writer.WriteLine("      </ICMSSN202>");
                                }
                                else if (detProd[i, 18] == "500")
                                {
                                    // CSOSN 500 writes the literal 500 and reads the withheld base
                                    // and value from columns 49 and 51.
                                    writer.WriteLine("      <ICMSSN500>");

                                    writer.WriteLine("        <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("        <CSOSN>500</CSOSN>");
                                    writer.WriteLine("        <vBCSTRet>" + util.FormataValor(detProd[i, 49], 2) + "</vBCSTRet>");
                                    writer.WriteLine("        <vICMSSTRet>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSSTRet>");

                                    writer.WriteLine("      </ICMSSN500>");
                                }
                                else if (detProd[i, 18] == "900")
                                {
                                    // CSOSN 900 writes each field only when its column is not
                                    // empty. pCredSN and vCredICMSSN are copied as received, not
                                    // passed to FormataValor as in CSOSN 101 and 201.
                                    writer.WriteLine("      <ICMSSN900>");

                                    writer.WriteLine("        <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("        <CSOSN>" + detProd[i, 18] + "</CSOSN>");

                                    if (detProd[i, 19] != string.Empty) writer.WriteLine("         <modBC>" + detProd[i, 19] + "</modBC>");
                                    if (detProd[i, 20] != string.Empty) writer.WriteLine("         <vBC>" + util.FormataValor(detProd[i, 20], 2) + "</vBC>");
                                    if (detProd[i, 52] != string.Empty) writer.WriteLine("       <pRedBC>" + util.FormataValor(detProd[i, 52], 2) + "</pRedBC>");
                                    if (detProd[i, 21] != string.Empty) writer.WriteLine("          <pICMS>" + util.FormataValor(detProd[i, 21], 2) + "</pICMS>");
                                    if (detProd[i, 22] != string.Empty) writer.WriteLine("          <vICMS>" + util.FormataValor(detProd[i, 22], 2) + "</vICMS>");
                                    if (detProd[i, 46] != string.Empty) writer.WriteLine("\t  \t\t<modBCST>" + detProd[i, 46] + "</modBCST>");
                                    if (detProd[i, 47] != string.Empty) if (Convert.ToDouble(detProd[i, 47]) > 0) writer.WriteLine("\t\t\t<pMVAST>" + util.FormataValor(detProd[i, 47], 2) + "</pMVAST>");
                                    if (detProd[i, 48] != string.Empty) if (Convert.ToDouble(detProd[i, 48]) > 0) writer.WriteLine("\t\t\t<pRedBCST>" + util.FormataValor(detProd[i, 48], 2) + "</pRedBCST>");
                                    if (detProd[i, 49] != string.Empty) writer.WriteLine("        <vBCST>" + util.FormataValor(detProd[i, 49], 2) + "</vBCST>");
                                    if (detProd[i, 50] != string.Empty) writer.WriteLine("          <pICMSST>" + util.FormataValor(detProd[i, 50], 2) + "</pICMSST>");
                                    if (detProd[i, 51] != string.Empty) writer.WriteLine("          <vICMSST>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSST>");
                                    if (detProd[i, 80] != string.Empty) writer.WriteLine("          <pCredSN>" + detProd[i, 80] + "</pCredSN>");
                                    if (detProd[i, 81] != string.Empty) writer.WriteLine("          <vCredICMSSN>" + detProd[i, 81] + "</vCredICMSSN>");

                                    writer.WriteLine("      </ICMSSN900>");
                                }
                                else
                                {
                                    // Fallback for any value not matched above: it writes
                                    // ICMSSN102 with column 18 as CSOSN, so an empty column gives
                                    // an empty CSOSN element.
                                    writer.WriteLine("      <ICMSSN102>");

                                    writer.WriteLine("      <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("      <CSOSN>" + detProd[i, 18] + "</CSOSN>");

                                    writer.WriteLine("      </ICMSSN102>");
                                }

                                // The ICMSST group is added inside ICMS, after whichever group was
                                // chosen, when all six columns 49, 51 and 142 to 145 have text. It
                                // repeats origin and code from columns 17 and 18 and reuses 49 and
                                // 51 as the withheld base and value.
                                if (!string.IsNullOrEmpty(detProd[i, 49]) && !string.IsNullOrEmpty(detProd[i, 51]) && !string.IsNullOrEmpty(detProd[i, 142]) && !string.IsNullOrEmpty(detProd[i, 143]) && !string.IsNullOrEmpty(detProd[i, 144]) && !string.IsNullOrEmpty(detProd[i, 145]))
                                {
                                    writer.WriteLine("                  <ICMSST>");
                                    writer.WriteLine("                      <orig>" + detProd[i, 17] + "</orig>");
                                    writer.WriteLine("                      <CST>" + detProd[i, 18] + "</CST>");
                                    writer.WriteLine("                      <vBCSTRet>" + util.FormataValor(detProd[i, 49], 2) + "</vBCSTRet>");
                                    writer.WriteLine("                      <vICMSSTRet>" + util.FormataValor(detProd[i, 51], 2) + "</vICMSSTRet>");
                                    writer.WriteLine("                      <vBCSTDest>" + util.FormataValor(detProd[i, 142], 2) + "</vBCSTDest>");
                                    writer.WriteLine("                      <vICMSSTDest>" + util.FormataValor(detProd[i, 143], 2) + "</vICMSSTDest>");
                                    writer.WriteLine("                      <vICMSUFDest>" + util.FormataValor(detProd[i, 144], 2) + "</vICMSUFDest>");
                                    writer.WriteLine("                      <vICMSUFRemet>" + util.FormataValor(detProd[i, 145], 2) + "</vICMSUFRemet>");
                                    writer.WriteLine("                  </ICMSST>");
                                }
                                writer.WriteLine("\t\t\t\t</ICMS>");
                                // IPI is written only when both the rate (25) and the value (26)
                                // have text and neither is the literal "0". The test compares
                                // text, so "0.00" or "0,00" is not "0" and still produces the
                                // group.
                                if (!string.IsNullOrEmpty(detProd[i, 25]) && !string.IsNullOrEmpty(detProd[i, 26]) && detProd[i, 25] != "0" && detProd[i, 26] != "0")
                                {
                                    writer.WriteLine("\t <IPI>");
                                    // The IPI header fields in columns 87 to 91 are always written
                                    // inside the group, even when empty.
                                    writer.WriteLine("      <clEnq>" + detProd[i, 87] + "</clEnq>");
                                    writer.WriteLine("      <CNPJProd>" + detProd[i, 88] + "</CNPJProd>");
                                    writer.WriteLine("      <cSelo>" + detProd[i, 89] + "</cSelo>");
                                    writer.WriteLine("      <qSelo>" + detProd[i, 90] + "</qSelo>");
                                    writer.WriteLine("      <cEnq>" + detProd[i, 91] + "</cEnq>");
                                    // IPI codes 00, 49, 50 and 99 give IPITrib; every other value
                                    // gives IPINT. Inside IPITrib, a filled column 78 selects the
                                    // per-unit form (qUnid and vUnid from 78 and 79, both with 4)
                                    // instead of base and rate; vIPI is written in both forms.
                                    if (detProd[i, 23] == "00" || detProd[i, 23] == "49" || detProd[i, 23] == "50" || detProd[i, 23] == "99")
                                    {
                                        writer.WriteLine("       <IPITrib>");
                                        writer.WriteLine("        <CST>" + detProd[i, 23] + "</CST>");
                                        if (!string.IsNullOrEmpty(detProd[i, 78]))
                                        {
                                            writer.WriteLine("        <qUnid>" + util.FormataValor(detProd[i, 78], 4) + "</qUnid>");
                                            writer.WriteLine("        <vUnid>" + util.FormataValor(detProd[i, 79], 4) + "</vUnid>");
                                        }
                                        else
                                        {
                                            writer.WriteLine("        <vBC>" + util.FormataValor(detProd[i, 24], 2) + "</vBC>");
                                            writer.WriteLine("        <pIPI>" + util.FormataValor(detProd[i, 25], 2) + "</pIPI>");
                                        }
                                        writer.WriteLine("        <vIPI>" + util.FormataValor(detProd[i, 26], 2) + "</vIPI>");
                                        writer.WriteLine("       </IPITrib>");
                                    }
                                    else
                                    {
                                        writer.WriteLine("       <IPINT>");
                                        writer.WriteLine("        <CST>" + detProd[i, 23] + "</CST>");
                                        writer.WriteLine("       </IPINT>");
                                    }
                                    writer.WriteLine("\t\t\t</IPI>");
                                }
                                // II is written when column 29 has text and is not "0", using the
                                // same text test as IPI. It sits inside the non-service branch, so
                                // service items never carry IPI or II.
                                if (!string.IsNullOrEmpty(detProd[i, 29]) && detProd[i, 29] != "0")
                                {
                                    writer.WriteLine("     <II>");
                                    writer.WriteLine("      <vBC>" + util.FormataValor(detProd[i, 27], 2) + "</vBC>");
                                    writer.WriteLine("      <vDespAdu>" + util.FormataValor(detProd[i, 28], 2) + "</vDespAdu>");
                                    writer.WriteLine("      <vII>" + util.FormataValor(detProd[i, 29], 2) + "</vII>");
                                    writer.WriteLine("      <vIOF>" + util.FormataValor(detProd[i, 30], 2) + "</vIOF>");
                                    writer.WriteLine("     </II>");
                                }
                            }
                            // PIS is chosen by the code in column 31: 01 and 02 give PISAliq, 03
                            // gives PISQtde, 04 to 09 give PISNT, and anything else, empty
                            // included, gives PISOutr, which writes both the rate fields and the
                            // quantity fields.
                            writer.WriteLine("     <PIS>");
                            if (detProd[i, 31] == "01" || detProd[i, 31] == "02")
                            {
                                writer.WriteLine("      <PISAliq>");
                                writer.WriteLine("       <CST>" + detProd[i, 31] + "</CST>");
                                writer.WriteLine("       <vBC>" + util.FormataValor(detProd[i, 32], 2) + "</vBC>");
                                writer.WriteLine("       <pPIS>" + util.FormataValor(detProd[i, 33], 2) + "</pPIS>");
                                writer.WriteLine("       <vPIS>" + util.FormataValor(detProd[i, 34], 2) + "</vPIS>");
                                writer.WriteLine("      </PISAliq>");
                            }
                            else if (detProd[i, 31] == "03")
                            {
                                writer.WriteLine("      <PISQtde>");
                                writer.WriteLine("          <CST>" + detProd[i, 31] + "</CST>");
                                // The PIS quantity base and per-unit rate come from columns 77 and
                                // 45, both with 4. PISOutr and PISST reuse the same two columns.
                                writer.WriteLine("          <qBCProd>" + util.FormataValor(detProd[i, 77], 4) + "</qBCProd>");
                                writer.WriteLine("          <vAliqProd>" + util.FormataValor(detProd[i, 45], 4) + "</vAliqProd>");
                                writer.WriteLine("          <vPIS>" + util.FormataValor(detProd[i, 34], 2) + "</vPIS>");
                                writer.WriteLine("      </PISQtde>");
                            }
                            else if (detProd[i, 31] == "04" || detProd[i, 31] == "05" || detProd[i, 31] == "06" || detProd[i, 31] == "07" || detProd[i, 31] == "08" || detProd[i, 31] == "09")
                            {
                                writer.WriteLine("      <PISNT>");
                                writer.WriteLine("       <CST>" + detProd[i, 31] + "</CST>");
                                writer.WriteLine("      </PISNT>");
                            }
                            else
                            {
                                writer.WriteLine("      <PISOutr>");
                                writer.WriteLine("          <CST>" + detProd[i, 31] + "</CST>");
                                writer.WriteLine("          <vBC>" + util.FormataValor(detProd[i, 32], 2) + "</vBC>");
                                writer.WriteLine("          <pPIS>" + util.FormataValor(detProd[i, 33], 2) + "</pPIS>");
                                writer.WriteLine("          <qBCProd>" + util.FormataValor(detProd[i, 77], 4) + "</qBCProd>");
                                writer.WriteLine("          <vAliqProd>" + util.FormataValor(detProd[i, 45], 4) + "</vAliqProd>");
                                writer.WriteLine("          <vPIS>" + util.FormataValor(detProd[i, 34], 2) + "</vPIS>");
                                writer.WriteLine("      </PISOutr>");
                            }
                            writer.WriteLine("     </PIS>");
                            // PISST is added only when column 56 has text and parses above zero.
                            // Its base and rate come from 54 and 55, and it also writes the
                            // quantity fields from 77 and 45.
                            if (detProd[i, 56] != string.Empty) if (Convert.ToDouble(detProd[i, 56]) > 0)
                                {
                                    writer.WriteLine("     <PISST>");
                                    writer.WriteLine("\t\t\t<vBC>" + util.FormataValor(detProd[i, 54], 2) + "</vBC>");
                                    writer.WriteLine("\t\t\t<pPIS>" + util.FormataValor(detProd[i, 55], 2) + "</pPIS>");
                                    writer.WriteLine("          <qBCProd>" + util.FormataValor(detProd[i, 77], 4) + "</qBCProd>");
                                    writer.WriteLine("          <vAliqProd>" + util.FormataValor(detProd[i, 45], 4) + "</vAliqProd>");
                                    writer.WriteLine("\t\t\t<vPIS>" + util.FormataValor(detProd[i, 56], 2) + "</vPIS>");
                                    writer.WriteLine("     </PISST>");
                                }

                            // COFINS follows the same code ranges as PIS, using column 35 for the
                            // code, 36 to 38 for base, rate and value, and 97 and 44 for the
                            // quantity fields.
                            writer.WriteLine("     <COFINS>");
                            if (detProd[i, 35] == "01" || detProd[i, 35] == "02")
                            {
                                writer.WriteLine("      <COFINSAliq>");
                                writer.WriteLine("       <CST>" + detProd[i, 35] + "</CST>");
                                writer.WriteLine("       <vBC>" + util.FormataValor(detProd[i, 36], 2) + "</vBC>");
                                writer.WriteLine("       <pCOFINS>" + util.FormataValor(detProd[i, 37], 2) + "</pCOFINS>");
                                writer.WriteLine("       <vCOFINS>" + util.FormataValor(detProd[i, 38], 2) + "</vCOFINS>");
                                writer.WriteLine("      </COFINSAliq>");
                            }
                            else if (detProd[i, 35] == "03")
                            {
                                writer.WriteLine("      <COFINSQtde>");
                                writer.WriteLine("       <CST>" + detProd[i, 35] + "</CST>");
                                writer.WriteLine("       <qBCProd>" + util.FormataValor(detProd[i, 97], 4) + "</qBCProd>");
                                // The COFINS per-unit rate is passed to FormataValor with 2, while
                                // the PIS one uses 4. The two groups are formatted independently.
                                writer.WriteLine("       <vAliqProd>" + util.FormataValor(detProd[i, 44], 2) + "</vAliqProd>");
                                writer.WriteLine("       <vCOFINS>" + util.FormataValor(detProd[i, 38], 2) + "</vCOFINS>");
                                writer.WriteLine("      </COFINSQtde>");
                            }
                            else if (detProd[i, 35] == "04" || detProd[i, 35] == "05" || detProd[i, 35] == "06" || detProd[i, 35] == "07" || detProd[i, 35] == "08" || detProd[i, 35] == "09")
                            {
                                writer.WriteLine("      <COFINSNT>");
                                writer.WriteLine("       <CST>" + detProd[i, 35] + "</CST>");
                                writer.WriteLine("      </COFINSNT>");
                            }
                            else
                            {
                                writer.WriteLine("      <COFINSOutr>");
                                writer.WriteLine("       <CST>" + detProd[i, 35] + "</CST>");
                                writer.WriteLine("       <vBC>" + util.FormataValor(detProd[i, 36], 2) + "</vBC>");
                                writer.WriteLine("       <pCOFINS>" + util.FormataValor(detProd[i, 37], 2) + "</pCOFINS>");
                                writer.WriteLine("       <qBCProd>" + util.FormataValor(detProd[i, 97], 4) + "</qBCProd>");
                                writer.WriteLine("       <vAliqProd>" + util.FormataValor(detProd[i, 44], 2) + "</vAliqProd>");
                                writer.WriteLine("       <vCOFINS>" + util.FormataValor(detProd[i, 38], 2) + "</vCOFINS>");
                                writer.WriteLine("      </COFINSOutr>");
                            }
                            writer.WriteLine("     </COFINS>");
                            // COFINSST is added only when column 59 parses above zero; its base
                            // and rate come from 57 and 58.
                            if (detProd[i, 59] != string.Empty) if (Convert.ToDouble(detProd[i, 59]) > 0)
                                {
                                    writer.WriteLine("     <COFINSST>");
                                    writer.WriteLine("\t\t     <vBC>" + util.FormataValor(detProd[i, 57], 2) + "</vBC>");
                                    writer.WriteLine("\t\t     <pCOFINS>" + util.FormataValor(detProd[i, 58], 2) + "</pCOFINS>");
                                    writer.WriteLine("           <qBCProd>" + util.FormataValor(detProd[i, 97], 4) + "</qBCProd>");
                                    writer.WriteLine("           <vAliqProd>" + util.FormataValor(detProd[i, 44], 2) + "</vAliqProd>");
                                    writer.WriteLine("\t\t     <vCOFINS>" + util.FormataValor(detProd[i, 59], 2) + "</vCOFINS>");
                                    writer.WriteLine("     </COFINSST>");
                                }

                            // ICMSUFDest requires all eight columns 147 to 154. If any one is
                            // empty or null, the whole group is omitted.
                            if (!string.IsNullOrEmpty(detProd[i, 147]) && !string.IsNullOrEmpty(detProd[i, 148]) && !string.IsNullOrEmpty(detProd[i, 149]) && !string.IsNullOrEmpty(detProd[i, 150]) && !string.IsNullOrEmpty(detProd[i, 151]) && !string.IsNullOrEmpty(detProd[i, 152]) && !string.IsNullOrEmpty(detProd[i, 153]) && !string.IsNullOrEmpty(detProd[i, 154]))
                            {
                                writer.WriteLine("          <ICMSUFDest>");
                                writer.WriteLine("              <vBCUFDest>" + util.FormataValor(detProd[i, 147], 2) + "</vBCUFDest>");
                                writer.WriteLine("              <pFCPUFDest>" + util.FormataValor(detProd[i, 148], 2) + "</pFCPUFDest>");
                                writer.WriteLine("              <pICMSUFDest>" + util.FormataValor(detProd[i, 149], 2) + "</pICMSUFDest>");
                                writer.WriteLine("              <pICMSInter>" + util.FormataValor(detProd[i, 150], 2) + "</pICMSInter>");
                                writer.WriteLine("              <pICMSInterPart>" + util.FormataValor(detProd[i, 151], 2) + "</pICMSInterPart>");
                                writer.WriteLine("              <vFCPUFDest>" + util.FormataValor(detProd[i, 152], 2) + "</vFCPUFDest>");
                                writer.WriteLine("              <vICMSUFDest>" + util.FormataValor(detProd[i, 153], 2) + "</vICMSUFDest>");
                                writer.WriteLine("              <vICMSUFRemet>" + util.FormataValor(detProd[i, 154], 2) + "</vICMSUFRemet>");
                                writer.WriteLine("          </ICMSUFDest>");
                            }

                            writer.WriteLine("\t\t\t</imposto>");
                            // impostoDevol is written only when finNFe (ide[12]) is "4" and column
                            // 129 is not empty. The percentage and the returned IPI value (131)
                            // are copied as received.
                            if (ide[12] == "4")
                            {
                                if (detProd[i, 129] != string.Empty)
                                {
                                    writer.WriteLine("     <impostoDevol>");
                                    writer.WriteLine("      <pDevol>" + detProd[i, 129] + "</pDevol>");
                                    writer.WriteLine("      <IPI>");
                                    writer.WriteLine("      <vIPIDevol>" + detProd[i, 131] + "</vIPIDevol></IPI>");
                                    writer.WriteLine("     </impostoDevol>");
                                }
                            }
                            // infAdProd, escaped, is the last element of each det when column 53
                            // has text.
                            if (detProd[i, 53] != string.Empty) writer.WriteLine("<infAdProd>" + System.Security.SecurityElement.Escape(detProd[i, 53]) + "</infAdProd>");
                            writer.WriteLine("\t\t</det>");
                        }
                        // Totals come from fixed positions of total. Positions 0 to 13 are always
                        // written, so each must be present. The relief total 27 and the interstate
                        // fields 37, 35 and 36 are written only when they have text, between vICMS
                        // and vBCST.
                        writer.WriteLine("\t\t<total>");
                        writer.WriteLine("\t\t\t<ICMSTot>");
                        writer.WriteLine("\t\t\t\t<vBC>" + util.FormataValor(total[0], 2) + "</vBC>");
                        writer.WriteLine("\t\t\t\t<vICMS>" + util.FormataValor(total[1], 2) + "</vICMS>");
                        if (!string.IsNullOrEmpty(total[27])) writer.WriteLine("\t\t\t\t<vICMSDeson>" + util.FormataValor(total[27], 2) + "</vICMSDeson>");
                        if (!string.IsNullOrEmpty(total[37])) writer.WriteLine("\t\t\t\t<vFCPUFDest>" + util.FormataValor(total[37], 2) + "</vFCPUFDest>");
                        if (!string.IsNullOrEmpty(total[35])) writer.WriteLine("              <vICMSUFDest>" + util.FormataValor(total[35], 2) + "</vICMSUFDest>");
                        if (!string.IsNullOrEmpty(total[36])) writer.WriteLine("              <vICMSUFRemet>" + util.FormataValor(total[36], 2) + "</vICMSUFRemet>");

                        writer.WriteLine("\t\t\t\t<vBCST>" + util.FormataValor(total[2], 2) + "</vBCST>");
                        writer.WriteLine("\t\t\t\t<vST>" + util.FormataValor(total[3], 2) + "</vST>");
                        writer.WriteLine("\t\t\t\t<vProd>" + util.FormataValor(total[4], 2) + "</vProd>");
                        writer.WriteLine("\t\t\t\t<vFrete>" + util.FormataValor(total[5], 2) + "</vFrete>");
                        writer.WriteLine("\t\t\t\t<vSeg>" + util.FormataValor(total[6], 2) + "</vSeg>");
                        writer.WriteLine("\t\t\t\t<vDesc>" + util.FormataValor(total[7], 2) + "</vDesc>");
                        writer.WriteLine("\t\t\t\t<vII>" + util.FormataValor(total[8], 2) + "</vII>");
                        writer.WriteLine("\t\t\t\t<vIPI>" + util.FormataValor(total[9], 2) + "</vIPI>");
                        writer.WriteLine("\t\t\t\t<vPIS>" + util.FormataValor(total[10], 2) + "</vPIS>");
                        writer.WriteLine("\t\t\t\t<vCOFINS>" + util.FormataValor(total[11], 2) + "</vCOFINS>");
                        writer.WriteLine("\t\t\t\t<vOutro>" + util.FormataValor(total[12], 2) + "</vOutro>");
                        writer.WriteLine("\t\t\t\t<vNF>" + util.FormataValor(total[13], 2) + "</vNF>");
                        // vTotTrib (total[26]) is optional and is the last element before ICMSTot
                        // closes.
                        if (!string.IsNullOrEmpty(total[26])) writer.WriteLine("\t\t\t\t<vTotTrib>" + util.FormataValor(total[26], 2) + "</vTotTrib>");
                        writer.WriteLine("\t\t\t</ICMSTot>");
                        // ISSQNtot is written when total[14] has text and parses above zero.
                        // Inside it, dCompet (total[28]) is always written, cRegTrib (34) is
                        // copied without formatting, and every other amount is written only when
                        // it has text.
                        if (total[14] != string.Empty) if (Convert.ToDouble(total[14]) > 0)
                            {
                                writer.WriteLine("\t\t\t<ISSQNtot>");
                                if (total[14] != string.Empty) writer.WriteLine("\t\t\t\t<vServ>" + util.FormataValor(total[14], 2) + "</vServ>");
                                if (total[15] != string.Empty) writer.WriteLine("\t\t\t\t<vBC>" + util.FormataValor(total[15], 2) + "</vBC>");
                                if (total[16] != string.Empty) writer.WriteLine("\t\t\t\t<vISS>" + util.FormataValor(total[16], 2) + "</vISS>");
                                if (total[17] != string.Empty) writer.WriteLine("\t\t\t\t<vPIS>" + util.FormataValor(total[17], 2) + "</vPIS>");
                                if (total[18] != string.Empty) writer.WriteLine("\t\t\t\t<vCOFINS>" + util.FormataValor(total[18], 2) + "</vCOFINS>");
                                writer.WriteLine("<dCompet>" + total[28] + "</dCompet>");
                                if (total[29] != string.Empty) writer.WriteLine("<vDeducao>" + util.FormataValor(total[29], 2) + "</vDeducao>");
                                if (total[30] != string.Empty) writer.WriteLine("<vOutro>" + util.FormataValor(total[30], 2) + "</vOutro>");
                                if (total[31] != string.Empty) writer.WriteLine("<vDescIncond>" + util.FormataValor(total[31], 2) + "</vDescIncond>");
                                if (total[32] != string.Empty) writer.WriteLine("<vDescCond>" + util.FormataValor(total[32], 2) + "</vDescCond>");
                                if (total[33] != string.Empty) writer.WriteLine("<vISSRet>" + util.FormataValor(total[33], 2) + "</vISSRet>");
                                if (total[34] != string.Empty) writer.WriteLine("<cRegTrib>" + total[34] + "</cRegTrib>");
                                writer.WriteLine("\t\t\t</ISSQNtot>");
                            }
                        // The seven withholding values are concatenated only to test whether any
                        // of them has text. In C# a null string concatenates as empty, so all-null
                        // input also skips retTrib. Example: only total[23] = "15.00" gives
                        // "15.00", and the group holds just vIRRF.
                        string tstTotal = total[19] + total[20] + total[21] + total[22] + total[23] + total[24] + total[25];
                        if (tstTotal != "")
                        {
                            writer.WriteLine("    <retTrib>");
                            if (total[19] != string.Empty) writer.WriteLine("     <vRetPIS>" + util.FormataValor(total[19], 2) + "</vRetPIS>");
                            if (total[20] != string.Empty) writer.WriteLine("     <vRetCOFINS>" + util.FormataValor(total[20], 2) + "</vRetCOFINS>");
                            if (total[21] != string.Empty) writer.WriteLine("     <vRetCSLL>" + util.FormataValor(total[21], 2) + "</vRetCSLL>");
                            if (total[22] != string.Empty) writer.WriteLine("     <vBCIRRF>" + util.FormataValor(total[22], 2) + "</vBCIRRF>");
                            if (total[23] != string.Empty) writer.WriteLine("     <vIRRF>" + util.FormataValor(total[23], 2) + "</vIRRF>");
                            if (total[24] != string.Empty) writer.WriteLine("     <vBCRetPrev>" + util.FormataValor(total[24], 2) + "</vBCRetPrev>");
                            if (total[25] != string.Empty) writer.WriteLine("     <vRetPrev>" + util.FormataValor(total[25], 2) + "</vRetPrev>");
                            writer.WriteLine("    </retTrib>");
                        }
                        writer.WriteLine("\t\t</total>");
                        writer.WriteLine("\t\t<transp>");
                        // An empty modFrete defaults to 0.
                        if (transp[0] == string.Empty) writer.WriteLine("\t\t\t<modFrete>0</modFrete>"); else writer.WriteLine("\t\t\t<modFrete>" + transp[0] + "</modFrete>");
                        // The carrier block is written when the combined length of transp[1] to
                        // transp[5] exceeds 5 characters; the UF in transp[6] does not count. A
                        // name "ABC" alone totals 3 and writes no transporta, while an 11-digit
                        // document alone totals 11 and writes one.
                        if ((transp[1].Length + transp[2].Length + transp[3].Length + transp[4].Length + transp[5].Length) > 5)
                        {
                            writer.WriteLine("\t\t\t<transporta>");
                            if (transp[1] != string.Empty)
                            {
                                // The carrier's CNPJ or CPF follows the same 11-character rule
                                // after LimpaTexto as the recipient's.
                                if (util.LimpaTexto(transp[1]).Length > 11) writer.WriteLine("\t\t\t\t<CNPJ>" + util.LimpaTexto(transp[1]) + "</CNPJ>");
                                else writer.WriteLine("\t\t\t\t<CPF>" + util.LimpaTexto(transp[1]) + "</CPF>");
                            }
                            if (transp[2] != string.Empty) writer.WriteLine("\t\t\t\t<xNome>" + util.CortaTexto(util.LimpaTexto(transp[2]), 60) + "</xNome>");
                            if (transp[3] != string.Empty) writer.WriteLine("\t\t\t\t<IE>" + util.LimpaTexto(transp[3]) + "</IE>");
                            if (transp[4] != string.Empty) writer.WriteLine("\t\t\t\t<xEnder>" + util.LimpaTexto(transp[4]) + "</xEnder>");
                            if (transp[5] != string.Empty) writer.WriteLine("\t\t\t\t<xMun>" + util.LimpaTexto(transp[5]) + "</xMun>");
                            if (transp[6] != string.Empty) writer.WriteLine("\t\t\t\t<UF>" + transp[6] + "</UF>");
                            writer.WriteLine("\t\t\t</transporta>");
                        }
                        // retTransp is triggered by any text in transp[16] to [18], but then
                        // writes all six elements 16 to 21, empty ones included.
                        if ((transp[16] + transp[17] + transp[18]) != string.Empty)
                        {
                            writer.WriteLine("\t\t\t<retTransp>");
                            writer.WriteLine("\t\t\t\t<vServ>" + transp[16] + "</vServ>");
                            writer.WriteLine("\t\t\t\t<vBCRet>" + transp[17] + "</vBCRet>");
                            writer.WriteLine("\t\t\t\t<pICMSRet>" + transp[18] + "</pICMSRet>");
                            writer.WriteLine("\t\t\t\t<vICMSRet>" + transp[19] + "</vICMSRet>");
                            writer.WriteLine("\t\t\t\t<CFOP>" + transp[20] + "</CFOP>");
                            writer.WriteLine("\t\t\t\t<cMunFG>" + transp[21] + "</cMunFG>");
                            writer.WriteLine("\t\t\t</retTransp>");
                        }
                        // balsa, vagao and veicTransp are mutually exclusive and checked in this
                        // order: a filled balsa hides the other two, then vagao, and only then the
                        // vehicle, keyed by its cleaned plate.
                        if (transp[25] != string.Empty)
                            writer.WriteLine("\t\t\t\t<balsa>" + transp[25] + "</balsa>");
                        else if (transp[26] != string.Empty)
                            writer.WriteLine("\t\t\t\t<vagao>" + transp[26] + "</vagao>");
                        else if (util.LimpaTexto(transp[7]) != string.Empty)
                        {
                            writer.WriteLine("\t\t\t<veicTransp>");
                            writer.WriteLine("\t\t\t\t<placa>" + util.LimpaTexto(transp[7]) + "</placa>");
                            writer.WriteLine("\t\t\t\t<UF>" + transp[8] + "</UF>");
                            // RNTC is trimmed and optional. The vehicle UF in transp[8] is always
                            // written with the plate.
                            if (transp[15] != string.Empty) writer.WriteLine("\t\t\t\t<RNTC>" + transp[15].Trim() + "</RNTC>");
                            writer.WriteLine("\t\t\t</veicTransp>");
                        }
                        // Volumes are written when any of the seven lists (quantity, species,
                        // brand, numbering, net weight, gross weight, seal) has text.
                        if ((transp[9] + transp[10] + transp[11] + transp[12] + transp[13] + transp[14] + transp[27]) != string.Empty)
                        {
                            // The other lists are padded to the volumes given by pesoB, so a shorter one
                            // leaves those fields empty.
                            string vazios = new string(';', transp[14].Length);
                            // The padding adds one semicolon per character of transp[14], and
                            // strpesoB has at most that many plus one entries, so every padded
                            // list splits into at least as many entries as strpesoB. Example:
                            // transp[14] = "10;20" (5 characters) and transp[9] = "2" give
                            // "2;;;;;", which splits into six entries against two for pesoB, so
                            // position 1 reads an empty quantity.
                            string[] strqVol = (transp[9] + vazios).Split(';');
                            string[] strespVol = (transp[10] + vazios).Split(';');
                            string[] strmarca = (transp[11] + vazios).Split(';');
                            string[] strnVol = (transp[12] + vazios).Split(';');
                            string[] strpesoL = (transp[13] + vazios).Split(';');
                            string[] strpesoB = transp[14].Split(';');
                            string[] strLacre = (transp[27] + vazios).Split(';');
                            // strpesoB sets how many volumes are considered. An empty transp[14]
                            // still yields one position. A position whose seven values are all
                            // empty is skipped, and entries beyond the pesoB count in the other
                            // lists are ignored.
                            for (int i = 0; i < strpesoB.Length; i++)
                            {
                                if ((strqVol[i] + strespVol[i] + strmarca[i] + strnVol[i] + strpesoL[i] + strpesoB[i] + strLacre[i]) != string.Empty)
                                {
                                    writer.WriteLine("\t\t\t<vol>");
                                    if (strqVol[i] != string.Empty) writer.WriteLine("\t\t\t\t<qVol>" + strqVol[i] + "</qVol>");
                                    // Species and brand are passed to CortaTexto with 60 and then
                                    // escaped. Quantity and numbering are copied as received.
                                    if (strespVol[i] != string.Empty) writer.WriteLine("\t\t\t\t<esp>" + System.Security.SecurityElement.Escape(util.CortaTexto(strespVol[i], 60)) + "</esp>");
                                    if (strmarca[i] != string.Empty) writer.WriteLine("\t\t\t\t<marca>" + System.Security.SecurityElement.Escape(util.CortaTexto(strmarca[i], 60)) + "</marca>");
                                    if (strnVol[i] != string.Empty) writer.WriteLine("\t\t\t\t<nVol>" + strnVol[i] + "</nVol>");
                                    // Both weights are passed to FormataValor with 3.
                                    if (strpesoL[i] != string.Empty) writer.WriteLine("\t\t\t\t<pesoL>" + util.FormataValor(strpesoL[i], 3) + "</pesoL>");
                                    if (strpesoB[i] != string.Empty) writer.WriteLine("\t\t\t\t<pesoB>" + util.FormataValor(strpesoB[i], 3) + "</pesoB>");
                                    // Each volume carries at most one seal, written inside its own
                                    // lacres wrapper.
                                    if (strLacre[i] != string.Empty)
                                    {
                                        writer.WriteLine("<lacres>");
                                        writer.WriteLine("\t<nLacre>" + strLacre[i] + "</nLacre>");
                                        writer.WriteLine("</lacres>");
                                    }
                                    writer.WriteLine("\t\t\t</vol>");
                                }
                            }
                        }
                        writer.WriteLine("\t\t</transp>");
                        // Billing appears only when the net value cobr[2] has text and is not the
                        // literal "0". Like the IPI test, "0.00" still passes.
                        if (cobr[2] != string.Empty && cobr[2] != "0")
                        {
                            writer.WriteLine("\t\t<cobr>");
                            // fat needs the invoice number, original value and net value all
                            // filled, so the per-field checks on 0, 1 and 2 inside it always hold.
                            // The discount in cobr[6] is the only optional element.
                            if (!string.IsNullOrEmpty(cobr[0]) && !string.IsNullOrEmpty(cobr[1]) && !string.IsNullOrEmpty(cobr[2]))
                            {
                                writer.WriteLine("\t\t\t<fat>");
                                if (!string.IsNullOrEmpty(cobr[0])) writer.WriteLine("\t\t\t\t<nFat>" + cobr[0] + "</nFat>");
                                if (!string.IsNullOrEmpty(cobr[1])) writer.WriteLine("\t\t\t\t<vOrig>" + util.FormataValor(cobr[1], 2) + "</vOrig>");
                                if (!string.IsNullOrEmpty(cobr[6])) writer.WriteLine("\t\t\t\t<vDesc>" + util.FormataValor(cobr[6], 2) + "</vDesc>");
                                if (!string.IsNullOrEmpty(cobr[2])) writer.WriteLine("\t\t\t\t<vLiq>" + util.FormataValor(cobr[2], 2) + "</vLiq>");
                                writer.WriteLine("\t\t\t</fat>");
                            }
                            // Installments: numbers, due dates and values are parallel semicolon
                            // lists. Positions with an empty number are skipped, and the other two
                            // lists must reach the position of the last filled number. Example:
                            // cobr[3] = "1;2" writes two dup elements, reading positions 0 and 1
                            // of cobr[4] and cobr[5].
                            string[] strDupNumero = cobr[3].Split(';');
                            string[] strDupVencimento = cobr[4].Split(';');
                            string[] strDupValor = cobr[5].Split(';');
                            for (int i = 0; i < strDupNumero.Length; i++)
                                if (strDupNumero[i] != string.Empty)
                                {
                                    writer.WriteLine("\t\t\t<dup>");
                                    writer.WriteLine("\t\t\t\t<nDup>" + strDupNumero[i] + "</nDup>");
                                    writer.WriteLine("\t\t\t\t<dVenc>" + strDupVencimento[i] + "</dVenc>");
                                    writer.WriteLine("\t\t\t\t<vDup>" + util.FormataValor(strDupValor[i], 2) + "</vDup>");
                                    writer.WriteLine("\t\t\t</dup>");
                                }
                            writer.WriteLine("\t\t</cobr>");
                        }
                        // infAdic is opened on every note, even when no child follows.
                        writer.WriteLine("\t\t<infAdic>");
                        // Each of the first five infAdic entries is trimmed before testing, so
                        // none may be null. infAdFisco is passed to CortaTexto with 250 and infCpl
                        // with 5000, then both are escaped.
                        if (infAdic[0].Trim() != string.Empty) writer.WriteLine("\t\t\t<infAdFisco>" + System.Security.SecurityElement.Escape(util.CortaTexto(infAdic[0].Trim(), 250)) + "</infAdFisco>");
                        if (infAdic[1].Trim() != string.Empty) writer.WriteLine("\t\t\t<infCpl>" + System.Security.SecurityElement.Escape(util.CortaTexto(infAdic[1].Trim(), 5000)) + "</infCpl>");
                        if (infAdic[2].Trim() != string.Empty)
                        {
                            // Entries 2 to 4 become obsCont elements with the fixed field labels
                            // Vendedor, Pedido and Outros. Their text is escaped but gets no
                            // length argument.
                            writer.WriteLine("<obsCont xCampo=\"Vendedor\">");
                            writer.WriteLine("  <xTexto>" + System.Security.SecurityElement.Escape(infAdic[2].Trim()) + "</xTexto>");
                            writer.WriteLine("</obsCont>");
                        }
                        if (infAdic[3].Trim() != string.Empty)
                        {
                            writer.WriteLine("<obsCont xCampo=\"Pedido\">");
                            writer.WriteLine("  <xTexto>" + System.Security.SecurityElement.Escape(infAdic[3].Trim()) + "</xTexto>");
                            writer.WriteLine("</obsCont>");
                        }
                        if (infAdic[4].Trim() != string.Empty)
                        {
                            writer.WriteLine("<obsCont xCampo=\"Outros\">");
                            writer.WriteLine("  <xTexto>" + System.Security.SecurityElement.Escape(infAdic[4].Trim()) + "</xTexto>");
                            writer.WriteLine("</obsCont>");
                        }
                        // Process references pair infAdic[5] and infAdic[6] by position and stop
                        // at the shorter list. Example: "A;B;C" with "0;1" gives two ProcRef
                        // elements. A position whose process number is empty is skipped together
                        // with its indicator.
                        if (!string.IsNullOrEmpty(infAdic[5]) && !string.IsNullOrEmpty(infAdic[6]))
                        {
                            string[] nProcess = infAdic[5].Split(';');
                            string[] indProcess = infAdic[6].Split(';');
                            int quantidade = nProcess.Length < indProcess.Length ? nProcess.Length : indProcess.Length;
                            for (int i = 0; i < quantidade; i++)
                            {
                                if (!string.IsNullOrEmpty(nProcess[i]))
                                {
                                    writer.WriteLine("<ProcRef>");
                                    writer.WriteLine("  <nProc>" + nProcess[i].Trim() + "</nProc>");
                                    writer.WriteLine("  <indProc>" + indProcess[i].Trim() + "</indProc>");
                                    writer.WriteLine("</ProcRef>");
                                }
                            }
                        }
                        writer.WriteLine("\t\t</infAdic>");
                        // exporta follows infAdic and is written when dest[15] has non-blank text.
                        // dest[16] is always included, and dest[39] only when it is non-blank.
                        if (dest[15].Trim() != string.Empty)
                        {
                            writer.WriteLine("<exporta>");
                            writer.WriteLine("  <UFSaidaPais>" + dest[15] + "</UFSaidaPais>");
                            writer.WriteLine("  <xLocExporta>" + dest[16] + "</xLocExporta>");
                            if (dest[39].Trim() != string.Empty) writer.WriteLine("  <xLocDespacho>" + dest[39] + "</xLocDespacho>");
                            writer.WriteLine("</exporta>");
                        }
                        // compra is written on every note. With dest[17] to dest[19] all empty, it
                        // has no children.
                        writer.WriteLine("<compra>");
                        if (dest[17] != string.Empty) writer.WriteLine("   <xNEmp>" + dest[17] + "</xNEmp>");
                        if (dest[18] != string.Empty) writer.WriteLine("   <xPed>" + dest[18] + "</xPed>");
                        if (dest[19] != string.Empty) writer.WriteLine("   <xCont>" + dest[19] + "</xCont>");
                        writer.WriteLine("</compra>");
                        writer.WriteLine("\t</infNFe>");
                        writer.WriteLine("</NFe>");
                    }
                    catch (Exception ex)
                    {
                        // On a failure during writing, the text returned by MostrarMensagem is
                        // appended to the Id, so the caller receives the Id followed by that text
                        // instead of the Id alone. The partly written file stays on disk.
                        NFe += util.MostrarMensagem("Erro inesperado ao gerar NF-e\r\n" + ex.Message, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    finally
                    {
                        // Closing the writer flushes the file before signing reads it, and the
                        // registry key opened at the start is released here. Both happen on
                        // success and on failure alike.
                        writer.Close();
                        writer.Dispose();
                        key.Close();
                    }
                    // Signing runs only when requested and only after the writer has been closed.
                    // It receives the path and the name of the element that carries the Id
                    // attribute.
                    if (assinar)
                        if (File.Exists(path)) AssinarArquivoXML(path, "infNFe");
                    // The value returned is the Id, or the Id plus error text. AssinarArquivoXML's
                    // outcome does not change it.
                    return NFe;

                }
                else return "Falha na geração do arquivo";
            }
            catch (Exception ex)
            {
                // Failures outside the writing phase, such as a missing registry key, a
                // non-numeric ide entry or a missing output folder, return the MostrarMensagem
                // text alone, with no Id in front.
                return util.MostrarMensagem("Erro inesperado ao gerar NF-e\r\n" + ex.Message, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
