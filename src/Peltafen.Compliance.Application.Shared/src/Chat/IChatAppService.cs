/*
 * Declares chat calls: a user's friends with settings, the messages for a query, and marking a
 * user's unread messages as read.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Chat.Dto;

namespace Peltafen.Compliance.Chat
{
    public interface IChatAppService : IApplicationService
    {
        /// <summary>
        /// This call is synchronous and takes no input.
        /// </summary>
        GetUserChatFriendsWithSettingsOutput GetUserChatFriendsWithSettings();

        Task<ListResultDto<ChatMessageDto>> GetUserChatMessages(GetUserChatMessagesInput input);

        Task MarkAllUnreadMessagesOfUserAsRead(MarkAllUnreadMessagesOfUserAsReadInput input);
    }
}
