/*
 * Holds numeric codes: a shared error code and the socket message ids, where each reply id is its
 * cloud command id plus 10 (401 to 411, 404 to 414, 405 to 415).
 */
namespace StoreManager
{
    class ResponseCode
    {
        public const int CommonException = 4002;
    }

    class EnumClass
    {
        /// <summary>
        /// socket消息类型: 40x 云端下发, 41x 对应的回复
        /// </summary>
        public enum UploadCommandId
        {
            rev_OneKeyInStock = 401,
            rev_AppendDrugInfo = 404,
            rev_ChangePrice = 405,
            rev_YWBACK_OneKeyInStockResult = 411,
            rev_YWBACK_AppendDrugInfoResult = 414,
            rev_YWBACK_ChangePriceResult = 415
        }
    }
}
