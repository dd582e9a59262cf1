/*
 * Stand-in for nfedel.dll, the native DANFE/DPEC/CC-e renderer and FCI loader that nfec calls
 * through [DllImport("nfedel.dll")]. It renders nothing: each Imprime* writes a minimal one-page
 * PDF naming the document it read (its file name and the chNFe found in it) and returns 1 when
 * the input file exists, else 0. CarregaFCI only checks that both files exist.
 * Build: gcc -shared -fPIC -o stubs/nfedel/bin/libnfedel.so stubs/nfedel/nfedel.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void caminho_local(const char *origem, char *destino, size_t tamanho)
{
    size_t i;
    for (i = 0; origem != NULL && origem[i] != '\0' && i + 1 < tamanho; i++)
        destino[i] = origem[i] == '\\' ? '/' : origem[i];
    destino[i] = '\0';
}

static int existe(const char *caminho)
{
    char local[4096];
    FILE *f;
    caminho_local(caminho, local, sizeof local);
    f = fopen(local, "rb");
    if (f == NULL)
        return 0;
    fclose(f);
    return 1;
}

static void busca_chave(const char *caminho, char *chave)
{
    char local[4096], buffer[65536];
    const char *marcas[] = { "<chNFe>", "Id=\"NFe", "Id=\"ID" };
    size_t lidos, m;
    FILE *f;
    chave[0] = '\0';
    caminho_local(caminho, local, sizeof local);
    if ((f = fopen(local, "rb")) == NULL)
        return;
    lidos = fread(buffer, 1, sizeof buffer - 1, f);
    fclose(f);
    buffer[lidos] = '\0';
    for (m = 0; m < 3 && chave[0] == '\0'; m++)
    {
        char *p = strstr(buffer, marcas[m]);
        if (p != NULL && strspn(p + strlen(marcas[m]), "0123456789") >= 44)
            snprintf(chave, 45, "%s", p + strlen(marcas[m]));
    }
}

static void texto_pdf(char *destino, const char *rotulo, const char *valor)
{
    const char *nome = strrchr(valor, '/') ? strrchr(valor, '/') + 1 : valor;
    size_t n = strlen(rotulo);
    strcpy(destino, rotulo);
    if (strrchr(nome, '\\'))
        nome = strrchr(nome, '\\') + 1;
    for (; *nome != '\0' && n < 200; nome++)
    {
        unsigned char c = (unsigned char)*nome;
        if (c == '(' || c == ')' || c == '\\')
            destino[n++] = '\\';
        destino[n++] = (c < 32 || c > 126) ? '?' : (char)c;
    }
    destino[n] = '\0';
}

static int escreve_pdf(const char *pathPDF, const char *titulo, const char *pathIn, const char *extra)
{
    char local[4096], conteudo[1024], arquivo[512], chave[64], linhaChave[128], linhaExtra[512];
    char pdf[4096];
    long offsets[6];
    int n = 0, i, tamanho;
    FILE *f;
    texto_pdf(arquivo, "Arquivo: ", pathIn);
    busca_chave(pathIn, chave);
    snprintf(linhaChave, sizeof linhaChave, "chNFe: %s", chave[0] ? chave : "-");
    texto_pdf(linhaExtra, extra != NULL && extra[0] ? "nProt DPEC: " : "", extra != NULL ? extra : "");
    tamanho = snprintf(conteudo, sizeof conteudo,
        "BT /F1 16 Tf 50 780 Td (%s) Tj /F1 11 Tf 0 -24 Td (%s) Tj 0 -16 Td (%s) Tj 0 -16 Td (%s) Tj "
        "0 -16 Td (nfedel stand-in) Tj ET\n", titulo, arquivo, linhaChave, linhaExtra);
    n += sprintf(pdf + n, "%%PDF-1.4\n");
    offsets[1] = n;
    n += sprintf(pdf + n, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
    offsets[2] = n;
    n += sprintf(pdf + n, "2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
    offsets[3] = n;
    n += sprintf(pdf + n, "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] "
        "/Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");
    offsets[4] = n;
    n += sprintf(pdf + n, "4 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>\nendobj\n");
    offsets[5] = n;
    n += sprintf(pdf + n, "5 0 obj\n<< /Length %d >>\nstream\n%sendstream\nendobj\n", tamanho, conteudo);
    i = n;
    n += sprintf(pdf + n, "xref\n0 6\n0000000000 65535 f \n");
    for (int o = 1; o <= 5; o++)
        n += sprintf(pdf + n, "%010ld 00000 n \n", offsets[o]);
    n += sprintf(pdf + n, "trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n", i);
    caminho_local(pathPDF, local, sizeof local);
    if ((f = fopen(local, "wb")) == NULL)
        return 0;
    fwrite(pdf, 1, (size_t)n, f);
    fclose(f);
    return 1;
}

int ImprimeDanfe(const char *pathXML, const char *pathPDF, int tipoImp, int formSeguranca, const char *nProtDpec)
{
    if (!existe(pathXML))
        return 0;
    return escreve_pdf(pathPDF, formSeguranca ? "DANFE - formulario de seguranca" : "DANFE", pathXML, nProtDpec);
}

int ImprimeDPEC(const char *pathXML, const char *pathPDF, int tipoImp, const char *nProtDpec)
{
    if (!existe(pathXML))
        return 0;
    return escreve_pdf(pathPDF, "DPEC", pathXML, nProtDpec);
}

int ImprimeCCe(const char *pathCCe, const char *pathPDF, int imp)
{
    if (!existe(pathCCe))
        return 0;
    return escreve_pdf(pathPDF, "CC-e", pathCCe, "");
}

int CarregaFCI(const char *pathXml, const char *pathFile)
{
    if (pathXml == NULL || pathFile == NULL || pathXml[0] == '\0' || pathFile[0] == '\0')
        return 0;
    return existe(pathXml + 1) && existe(pathFile + 1);
}
