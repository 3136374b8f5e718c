<?php echo "Shop"; ?>
