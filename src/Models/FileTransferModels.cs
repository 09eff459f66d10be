/*
 * Request and response shapes for querying file transfers. The request filters by a list of
 * statuses and carries a page index and size; each response item reports one file's status,
 * details and last update time.
 */
using ObvoVo.Helper;
using System;
using System.Collections.Generic;

namespace ObvoVo.Models
{
    public class FileTransferGetManyRequest
    {
        public List<FileTransferStatus> Statuses { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }
    public class FileTransferResponse
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string Details { get; set; }
        public FileTransferStatus Status { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }
}
