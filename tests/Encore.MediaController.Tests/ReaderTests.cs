using System.Collections.Generic;
using Encore.MediaController.Common;
using Xunit;

namespace Encore.MediaController.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void FactoryListsTheReaderNamedBySetting()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                List<MediaDescriptor> medias;
                Assert.Equal(MediaControllerStatus.Success, controller.WhatMediaReadersArePresent(out medias));
                MediaDescriptor media = Assert.Single(medias);
                Assert.Equal(card + "/", media.Name);
                Assert.True(media.CardPresent);
                Assert.Equal("P1", media.LastDeviceIdentifier);
                Assert.Equal("SN100", media.LastDeviceSerialNumber);
            }
            finally
            {
                controller.Dispose();
            }
        }
    }
}
