namespace BACKUP_ARQUIVOS_DALSAFEN
{
    public enum Pastas
    {
        Origem,
        Autorizadas,
        Notas,
        Retornos
    }
    public enum TipoDeBackup
    {
        Automatico,
        Manual
    }

}
