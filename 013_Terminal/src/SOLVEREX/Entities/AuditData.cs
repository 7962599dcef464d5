/*
 * Audit data that holds only the stacked-document count, which defaults to zero.
 */
namespace SOLVEREX.Entities
{
    public struct AuditData
    {
        public int DocumentsStacked;
    }
}
