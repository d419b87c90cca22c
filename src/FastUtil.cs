/*
 * Edits column captions on an existing FastTable by name and forwards temp-file cleanup to
 * FastTable. Hiding a column is done by setting its caption to null.
 */
using System;

namespace Quest.FastData
{
    /// <summary>
    /// This is used to modify the FastData objects after they are instanced
    /// </summary>
    public static class FastUtil
    {
        /// <summary>
        /// Renames the caption of a given column
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        /// <param name="caption"></param>
        /// <returns></returns>
        public static bool RenameCaption(FastTable table, string column, string caption)
        {
            // The name match is case-insensitive. A missing column leaves the table untouched and
            // returns false.
            if (table.Columns.Contains(column))
            {
                FastColumn col = table.Columns[column];
                col.Caption = caption;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hides a given column
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public static bool HideColumn(FastTable table, string column)
        {
            // A null caption is how a column is hidden here, so the result is whatever
            // RenameCaption returns.
            return RenameCaption(table, column, null);
        }

        /// <summary>
        /// This deletes all temp files
        /// </summary>
        public static void CleanupSpool()
        {
            FastTable.CleanupSpool();
        }
    }
}
