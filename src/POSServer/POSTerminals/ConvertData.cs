/*
 * Turns the Result of a terminal command into the BaseResponseDTO the operation answers with.
 * Approved data passes through unchanged, an ErrorResponse becomes a failed DTO, any other Result
 * is built from its own flags, and null stays null.
 */
using CommonClasses;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Turns the result of a terminal command into the answer of the operation.
    /// </summary>
    static class ConvertData
    {
        public static BaseResponseDTO ToBaseResponseDTO(this Result result)
        {
            switch (result)
            {
                case Result<BaseResponseDTO> response:
                    return response.GetData();
                case Result<ErrorResponse> error:
                    ErrorResponse e = error.GetData();
                    // The error's result may be a ResponseDTO or a BaseResponseDTO wrapping one,
                    // which is how CommandBlock.Fail builds it; either way the inner ResponseDTO
                    // comes out. A null ErrorResponse gives code 0 and null texts.
                    return new BaseResponseDTO
                    {
                        success = false,
                        code = e?.code ?? 0,
                        error = e?.description,
                        msg = e?.error,
                        result = e?.result as ResponseDTO ?? (e?.result as BaseResponseDTO)?.result
                    };
                // Comes before default, which would dereference result.
                case null:
                    return null;
                default:
                    return new BaseResponseDTO { success = result.Success, code = result.ErrorCode ?? 0, error = result.Error, msg = result.Description };
            }
        }
    }
}
