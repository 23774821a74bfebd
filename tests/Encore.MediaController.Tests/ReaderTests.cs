/*
 * Tests the media controller's reader discovery, its card removal and insertion events, and its
 * factory after disposal. Each test builds a controller with Card.Start and disposes it in a
 * finally block, so a failed assertion still ends it. Events raised in the background are awaited
 * on ManualResetEvent instances with 10 to 15 second timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Encore.MediaController.Common;
using Xunit;

namespace Encore.MediaController.Tests
{
    /// <summary>
    /// Finding the readers, their cards coming and going, and the controller's end.
    /// </summary>
    public class ReaderTests
    {
        [Fact]
        public void FactoryFindsTheReadersOfTheSettingsAndRescans()
        {
            string card = Card.NewSdCard();
            string image = Card.Write(Card.NewRoot(), "card.img", new byte[] { 1, 2, 3 });
            MediaController controller = Card.Start(card, image);
            try
            {
                List<MediaDescriptor> medias;
                // Expects two readers: the SD card folder and the SCSI image.
                Assert.Equal(MediaControllerStatus.Success, controller.WhatMediaReadersArePresent(out medias));
                Assert.Equal(2, medias.Count);
                // If no reader has this transport type, Find returns null and the next line fails
                // with a NullReferenceException.
                MediaDescriptor sd = medias.Find(media => media.TransportType == MCTransportTypes.RemoveableStorage);
                Assert.Equal(card + "/", sd.Name);
                Assert.True(sd.CardPresent);
                Assert.Equal("P1", sd.LastDeviceIdentifier);
                Assert.Equal("SN100", sd.LastDeviceSerialNumber);
                Assert.Equal("600X", sd.LastDeviceModel);
                Assert.True(medias.Find(media => media.TransportType == MCTransportTypes.SCSI).CardPresent);
                Assert.Equal(image, Assert.Single(MediaController.GetAvaliableReaders(MCTransportTypes.SCSI)).Name);

                // The handler is attached before the variable is cleared, so an update raised
                // right away is not missed.
                ManualResetEvent updated = new ManualResetEvent(false);
                controller.ReadersUpdated += (sender, e) => updated.Set();
                // Passing null removes the variable from this process; the test then expects the
                // SCSI reader to drop out on the next scan.
                Environment.SetEnvironmentVariable("MEDIACONTROLLER_SCSI_READERS", null);
                // WaitOne returns false after 15000 ms, which fails the test instead of letting it
                // hang.
                Assert.True(updated.WaitOne(15000));
                controller.WhatMediaReadersArePresent(out medias);
                Assert.Equal(card + "/", Assert.Single(medias).Name);
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void TakingTheCardOutAndBackRaisesTheCardEvents()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                // The reader's id is kept so the same reader can be queried after the card is
                // removed and again after it returns.
                int id = Card.IdOf(controller, card);
                ManualResetEvent removed = new ManualResetEvent(false);
                ManualResetEvent inserted = new ManualResetEvent(false);
                string removedName = null;
                // removedName is set on the event's thread, and it is read only after
                // removed.WaitOne returns.
                controller.CardRemoved += (sender, e) => { removedName = e.ReaderName; removed.Set(); };
                controller.CardInserted += (sender, e) => inserted.Set();

                // Renaming the folder takes the card away from its path, which the test treats as
                // pulling the card out.
                Directory.Move(card, card + "-out");
                Assert.True(removed.WaitOne(10000));
                Assert.Equal(card + "/", removedName);
                List<string> identifiers;
                Assert.Equal(MediaControllerStatus.CARD_NOT_PRESENT, controller.WhatDevicesHaveWrittenToMedia(id, out identifiers));

                Directory.Move(card + "-out", card);
                Assert.True(inserted.WaitOne(10000));
                Assert.Equal(MediaControllerStatus.Success, controller.WhatDevicesHaveWrittenToMedia(id, out identifiers));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void DisposeLetsTheNextFactoryBuildANewController()
        {
            MediaController first = Card.Start(Card.NewSdCard(), null);
            first.Dispose();

            // Passing null for both the card and the image is expected to leave no readers, so the
            // call reports DEVICE_NOT_PRESENT with an empty list.
            MediaController second = Card.Start(null, null);
            try
            {
                Assert.NotSame(first, second);
                // Factory is expected to return the live controller rather than build another.
                Assert.Same(second, MediaController.Factory());
                List<MediaDescriptor> medias;
                Assert.Equal(MediaControllerStatus.DEVICE_NOT_PRESENT, second.WhatMediaReadersArePresent(out medias));
                Assert.Empty(medias);
            }
            finally
            {
                second.Dispose();
            }
        }
    }
}
